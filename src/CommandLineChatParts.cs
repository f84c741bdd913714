using TELTATRO.Agents.Drivers.Attachments;
using TELTATRO.Agents.Drivers.CommandLine;
using TELTATRO.Agents.Drivers.CommandLine.Sessions;
using TELTATRO.Common.Logging;

namespace TELTATRO.Agents.Client.CommandLine;

/// <summary>
/// The host-provided collaborators every chat built from this client shares: the core
/// session coordinator plus the driver's own services (session CRUD, settings,
/// readiness, wording, error log).
/// </summary>
public sealed record CommandLineChatParts(
    IAgentSessionCoordinator Coordinator,
    IAgentSessionQueries Sessions,
    IAgentSessionCommands SessionCommands,
    ICommandLineSettingsSource Settings,
    IAgentChatReadiness Readiness,
    IToolActivityWording ToolWording,
    IErrorLogger Logger,
    // Stores chat attachment copies where the run's spawned command lines (which
    // share their working directory) can open them — see
    // WorkingDirectoryChatAttachmentStore.
    IChatAttachmentStore AttachmentStore,
    // Optional — supplied when the driver registered CommandLineDriverOptions.
    Func<Exception, bool>? IsRetryableFailure = null);
