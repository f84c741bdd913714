using System.Threading.Channels;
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

    /// <summary>A script line that waits until the test calls Release.</summary>
    public const string WaitForRelease = "while [ ! -f go ]; do sleep 0.05; done";

    public static void Release(CommandLineSettings settings) => File.WriteAllText(Path.Combine(settings.WorkingDirectory, "go"), "");

    /// <summary>A folder of its own with an executable agent.sh whose body is the given script.</summary>
    public static CommandLineSettings Agent(string script, string? model = null)
    {
        string folder = Directory.CreateTempSubdirectory("agent-test-").FullName;
        string command = Path.Combine(folder, "agent.sh");
        File.WriteAllText(command, "#!/bin/sh\n" + script + "\n");
        File.SetUnixFileMode(command, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        return new CommandLineSettings(command, model, Directory.CreateDirectory(Path.Combine(folder, "work")).FullName);
    }

    /// <summary>The host's registrations: its readiness and own parts, then the driver and the chat client.</summary>
    public static IServiceCollection Join(IServiceCollection services, CommandLineSettings settings, Action<IServiceCollection>? host = null, IAgentChatReadiness? readiness = null)
    {
        services.AddSingleton(readiness ?? new Readiness(true));
        host?.Invoke(services);
        services.AddCommandLineDriver(settings);

        return services.AddCommandLineChatClient();
    }

    public static ServiceProvider Services(CommandLineSettings settings, Action<IServiceCollection>? host = null, IAgentChatReadiness? readiness = null)
        => Join(new ServiceCollection(), settings, host, readiness).BuildServiceProvider();

    public static CommandLineChatClient Client(ServiceProvider services, AgentOwnerKey? owner = null)
        => services.GetRequiredService<CommandLineChatClientFactory>().Create(owner ?? Owner);

    /// <summary>
    /// Reads a stream until an event of the given type, or to its end when none is given; fails
    /// when that takes more than ten seconds.
    /// </summary>
    public static async Task<List<ChatStreamEvent>> ReadAll(ChannelReader<ChatStreamEvent> stream, ChatStreamEventType? until = null)
    {
        List<ChatStreamEvent> events = new();
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));

        await foreach (ChatStreamEvent streamEvent in stream.ReadAllAsync(timeout.Token))
        {
            events.Add(streamEvent);

            if (streamEvent.Type == until)
                break;
        }

        return events;
    }

    /// <summary>Sends a message, reads its reply to the end, and gives the conversation it went to.</summary>
    public static async Task<string> Sent(CommandLineChatClient client, string text)
    {
        await ReadAll(client.SendMessage(text));
        return client.CurrentConversationID!;
    }

    public static string TextOf(IEnumerable<ChatStreamEvent> events)
        => string.Concat(events.Where(e => e.Type == ChatStreamEventType.Text).Select(e => e.Content));
}
