// Stand-in for the command-line driver package: its settings, tool wording, options, coordinator contract and registration.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using TELTATRO.Agents.Drivers.Attachments;
using TELTATRO.Agents.Drivers.CommandLine.Attachments;
using TELTATRO.Agents.Drivers.CommandLine.Sessions;
using TELTATRO.Common.Logging;

namespace TELTATRO.Agents.Drivers.CommandLine;

/// <summary>The agent program to run, the model it is told to use, and the folder it runs in.</summary>
public sealed record CommandLineSettings(string Command, string? Model, string WorkingDirectory);

public interface ICommandLineSettingsSource
{
    CommandLineSettings Current { get; }
}

/// <summary>Always gives the settings it was made with.</summary>
public sealed class FixedCommandLineSettingsSource(CommandLineSettings settings) : ICommandLineSettingsSource
{
    public CommandLineSettings Current { get; } = settings;
}

/// <summary>The words the chat shows for what a tool is doing, and for a tool that failed.</summary>
public interface IToolActivityWording
{
    string Describe(string? toolName, string? toolInput);

    string Failed(string? toolName, string? toolInput, string error);
}

public sealed class ToolActivityWording : IToolActivityWording
{
    public string Describe(string? toolName, string? toolInput)
        => $"Using {toolName ?? "a tool"}{(string.IsNullOrWhiteSpace(toolInput) ? "" : " on " + toolInput)}…";

    public string Failed(string? toolName, string? toolInput, string error)
        => $"{toolName ?? "A tool"}{(string.IsNullOrWhiteSpace(toolInput) ? "" : " on " + toolInput)} failed: {error}";
}

public sealed class CommandLineDriverOptions
{
    /// <summary>Which failures are transient, so the same words may succeed later.</summary>
    public Func<Exception, bool>? IsRetryableFailure { get; init; }
}

/// <summary>Runs each owner's agent, one run at a time, and reports what the runs do.</summary>
public interface IAgentSessionCoordinator
{
    /// <summary>Raised for every event of every owner's run.</summary>
    event Action<AgentOwnerKey, AgentEvent> EventReceived;

    /// <summary>Sends a prompt in the owner's current session and returns when the run has ended.</summary>
    Task Send(AgentOwnerKey owner, string prompt, CancellationToken ct);

    bool IsRunning(AgentOwnerKey owner);

    /// <summary>The owner's last run, or null before its first.</summary>
    AgentRunSnapshot? Snapshot(AgentOwnerKey owner);

    /// <summary>Stops the owner's running agent.</summary>
    void Cancel(AgentOwnerKey owner);

    /// <summary>Leaves the owner with no current session until the next send.</summary>
    Task NewChat(AgentOwnerKey owner);

    /// <summary>The owner's current session, created when there is none.</summary>
    Task<Guid> EnsureConversation(AgentOwnerKey owner, CancellationToken ct);
}

public static class CommandLineDriverRegistration
{
    /// <summary>
    /// Registers the driver's parts for the given settings. Every registration uses TryAdd, so
    /// the host's own registrations win.
    /// </summary>
    public static IServiceCollection AddCommandLineDriver(this IServiceCollection services, CommandLineSettings settings)
    {
        services.TryAddSingleton<ICommandLineSettingsSource>(new FixedCommandLineSettingsSource(settings));
        services.TryAddSingleton<InMemoryAgentSessionStore>();
        services.TryAddSingleton<IAgentSessionQueries>(provider => provider.GetRequiredService<InMemoryAgentSessionStore>());
        services.TryAddSingleton<IAgentSessionCommands>(provider => provider.GetRequiredService<InMemoryAgentSessionStore>());
        services.TryAddSingleton<IAgentSessionCoordinator, CommandLineAgentCoordinator>();
        services.TryAddSingleton<IToolActivityWording, ToolActivityWording>();
        services.TryAddSingleton<IChatAttachmentStore, WorkingDirectoryChatAttachmentStore>();
        services.TryAddSingleton<IErrorLogger, ConsoleErrorLogger>();

        return services;
    }
}
