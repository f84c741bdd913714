using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Agents.Client.CommandLine;
using TELTATRO.Agents.Client.Widget.Models;
using TELTATRO.Agents.Drivers;
using TELTATRO.Agents.Drivers.CommandLine;

namespace Tests;

/// <summary>The host's readiness, as a test sets it.</summary>
public sealed record Readiness(bool IsReady, string? BlockedReason = null) : IAgentChatReadiness;

/// <summary>Joins the parts as a host does, around an agent written as a shell script.</summary>
public static class TestHost
{
    public static readonly AgentOwnerKey Owner = new("Item", "1");

    /// <summary>A folder of its own with an executable agent.sh whose body is the given script.</summary>
    public static CommandLineSettings Agent(string script, string? model = null)
    {
        string folder = Directory.CreateTempSubdirectory("agent-test-").FullName;
        string command = Path.Combine(folder, "agent.sh");
        File.WriteAllText(command, "#!/bin/sh\n" + script + "\n");
        File.SetUnixFileMode(command, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        return new CommandLineSettings(command, model, Path.Combine(folder, "work"));
    }

    public static ServiceProvider Services(CommandLineSettings settings, Action<IServiceCollection>? host = null, bool isReady = true)
    {
        ServiceCollection services = new();
        services.AddSingleton<IAgentChatReadiness>(new Readiness(isReady, isReady ? null : "The agent program is missing."));
        host?.Invoke(services);
        services.AddCommandLineDriver(settings);
        services.AddCommandLineChatClient();

        return services.BuildServiceProvider();
    }

    public static CommandLineChatClient Client(ServiceProvider services, AgentOwnerKey? owner = null)
        => services.GetRequiredService<CommandLineChatClientFactory>().Create(owner ?? Owner);

    /// <summary>Reads a stream to its end, failing when it does not end within ten seconds.</summary>
    public static async Task<List<ChatStreamEvent>> ReadAll(System.Threading.Channels.ChannelReader<ChatStreamEvent> stream)
    {
        List<ChatStreamEvent> events = new();
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));

        await foreach (ChatStreamEvent streamEvent in stream.ReadAllAsync(timeout.Token))
            events.Add(streamEvent);

        return events;
    }
}
