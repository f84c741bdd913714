using TELTATRO.Agents.Drivers.Attachments;
using TELTATRO.Agents.Drivers.CommandLine;
using TELTATRO.Agents.Drivers.CommandLine.Attachments;
using TELTATRO.Agents.Drivers.CommandLine.Sessions;
using TELTATRO.Common.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace TELTATRO.Agents.Client.CommandLine;

/// <summary>DI registration for the hostable command-line chat client (plus Markdown rendering).</summary>
public static class CommandLineChatRegistration
{
    /// <summary>
    /// Every registration here uses TryAdd, so anything the host registered earlier wins and
    /// calling this twice adds nothing.
    /// </summary>
    public static IServiceCollection AddCommandLineChatClient(this IServiceCollection services)
    {
        // The Markdown renderer and the attachment store are registered first, so the parts
        // factory below resolves whichever of them is in place.
        services.TryAddSingleton<IChatMarkdownRenderer, BuiltInMarkdownRenderer>();
        // The conversations copy attached images next to the run's command line (its
        // working directory) instead of into a user-keyed staging folder.
        services.TryAddSingleton<IChatAttachmentStore, WorkingDirectoryChatAttachmentStore>();

        // Self-sufficient parts; the hosting service may register its own.
        services.TryAddSingleton(provider => new CommandLineChatParts(
            provider.GetRequiredService<IAgentSessionCoordinator>(),
            provider.GetRequiredService<IAgentSessionQueries>(),
            provider.GetRequiredService<IAgentSessionCommands>(),
            provider.GetRequiredService<ICommandLineSettingsSource>(),
            provider.GetRequiredService<IAgentChatReadiness>(),
            provider.GetRequiredService<IToolActivityWording>(),
            provider.GetRequiredService<IErrorLogger>(),
            provider.GetRequiredService<IChatAttachmentStore>(),
            // The host states which failures are transient; registering no options
            // leaves it unset.
            provider.GetService<CommandLineDriverOptions>()?.IsRetryableFailure));
        // The factory takes whatever CommandLineChatParts the container holds, so host-registered
        // parts reach every client it builds.
        services.TryAddSingleton<CommandLineChatClientFactory>();

        return services;
    }
}
