/*
 * Sends one message to a script that echoes its argument and a second line, then checks the stream
 * events, the client's messages and the stored session.
 */
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Agents.Client.CommandLine;
using TELTATRO.Agents.Client.Widget.Models;
using TELTATRO.Agents.Drivers.CommandLine.Sessions;

namespace Tests;

public class SendTests
{
    [Fact]
    public async Task AReplyStreamsInPiecesJoinedByOneBreakAndIsKept()
    {
        using ServiceProvider services = TestHost.Services(TestHost.Agent("echo \"You said: $1\"\necho 'Done here.'"));
        using CommandLineChatClient client = TestHost.Client(services);
        await client.Open();

        List<ChatStreamEvent> events = await TestHost.ReadAll(client.SendMessage("Hello"));

        // Each output line is its own Text event; joined, the pieces are split by one blank line,
        // then Done follows.
        Assert.Equal([ChatStreamEventType.Text, ChatStreamEventType.Text, ChatStreamEventType.Done], events.Select(e => e.Type));
        Assert.Equal("You said: Hello\n\nDone here.", string.Concat(events.Select(e => e.Content)));
        Assert.Equal(["user", "assistant"], client.Messages.Select(m => m.Role));
        Assert.Equal("You said: Hello\n\nDone here.", client.Messages[1].Content);

        IAgentSessionQueries sessions = services.GetRequiredService<IAgentSessionQueries>();
        AgentSession session = (await sessions.Current(TestHost.Owner))!;
        Assert.Equal(session.ID.ToString(), client.CurrentConversationID);
        // The session is titled from the first message and stores the joined reply last.
        Assert.Equal("Hello", session.Title);
        Assert.Equal("You said: Hello\n\nDone here.", (await sessions.Messages(session.ID)).Last().Text);
    }
}
