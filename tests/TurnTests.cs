/*
 * Checks how a turn's events reach the view: tool start and finish records the script writes as
 * JSON lines, failures from a non-zero exit or a failed record, stopping mid-reply, a chat that is
 * not ready, and a second client taking over a turn another client started. Scripts pause on
 * WaitForRelease so a test can look at the client while the turn runs.
 */
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Agents.Client.CommandLine;
using TELTATRO.Agents.Client.Widget.Models;
using TELTATRO.Agents.Drivers.CommandLine;
using TELTATRO.Agents.Drivers.CommandLine.Sessions;
using static Tests.TestHost;

namespace Tests;

public class TurnTests
{
    [Fact]
    public async Task AToolShowsWhatItDoesAndAFailedToolItsNote()
    {
        // Waiting between the tool's start and finish lets the status be checked while the tool
        // runs.
        CommandLineSettings settings = Agent($$"""
            echo '{"kind":"toolStarted","toolName":"read","toolInput":"a.txt"}'
            {{WaitForRelease}}
            echo '{"kind":"toolFinished","isToolError":true,"text":"No such file."}'
            """);
        using ServiceProvider services = Services(settings);
        using CommandLineChatClient client = Client(services);
        IToolActivityWording wording = services.GetRequiredService<IToolActivityWording>();

        var stream = client.SendMessage("Read a.txt");
        ChatStreamEvent toolUse = (await ReadAll(stream, ChatStreamEventType.ToolUse)).Last();

        Assert.Equal("read", toolUse.ToolName);
        // While the tool runs, Status holds the wording service's description of the tool and its
        // input.
        Assert.Equal(wording.Describe("read", "a.txt"), client.Status);

        Release(settings);
        ChatStreamEvent result = (await ReadAll(stream, ChatStreamEventType.ToolResult)).Last();

        Assert.False(result.Success);
        // A finish with isToolError gives a failed ToolResult whose message is worded from the
        // tool, its input and the error text.
        Assert.Equal(wording.Failed("read", "a.txt", "No such file."), result.ErrorMessage);
    }

    [Fact]
    public async Task AFailedTurnEndsWithItsNoteAndKeepsItsPartialText()
    {
        using ServiceProvider services = Services(Agent("echo 'Half an answer'\necho 'Out of tokens.' >&2\nexit 3"));
        using CommandLineChatClient client = Client(services);

        ChatStreamEvent note = (await ReadAll(client.SendMessage("Hi"))).Last();

        Assert.Equal(ChatStreamEventType.Note, note.Type);
        Assert.Equal("Out of tokens.", note.ErrorMessage);
        Assert.False(note.IsRetryable);
        Assert.Equal(["Hi", "Half an answer"], client.Messages.Select(m => m.Content));

        // A failure that gives no reason is worded by the client, and keeps its retry flag.
        using ServiceProvider unexplained = Services(Agent("""echo '{"kind":"failed","isRetryable":true}'"""));
        using CommandLineChatClient other = Client(unexplained);

        note = (await ReadAll(other.SendMessage("Hi"))).Last();

        Assert.Equal(CommandLineChatClient.UnexplainedFailureText, note.ErrorMessage);
        Assert.True(note.IsRetryable);
        Assert.Equal(["Hi"], other.Messages.Select(m => m.Content));
    }

    [Fact]
    public async Task AStoppedReplyIsMarkedOnScreenAndNotStored()
    {
        CommandLineSettings settings = Agent("echo 'Half'\n" + WaitForRelease);
        using ServiceProvider services = Services(settings);
        using CommandLineChatClient client = Client(services);

        var stream = client.SendMessage("Go");
        await ReadAll(stream, ChatStreamEventType.Text);
        // Stopping after the first text ends the stream without Done.
        client.StopTurn();

        Assert.DoesNotContain(await ReadAll(stream), e => e.Type == ChatStreamEventType.Done);
        // On screen the partial text gets the stopped mark after a blank line, and only the user
        // message is stored.
        Assert.Equal("Half\n\n*Stopped before finishing. This reply is not saved.*", client.Messages.Last().Content);
        IAgentSessionQueries sessions = services.GetRequiredService<IAgentSessionQueries>();
        Assert.Equal(["Go"], (await sessions.Messages((await sessions.Current(Owner))!.ID)).Select(m => m.Text));

        // Stopped before any text arrived, the reply is the mark alone.
        using ServiceProvider silent = Services(Agent(WaitForRelease + "\necho 'Late'"));
        using CommandLineChatClient other = Client(silent);
        stream = other.SendMessage("Go");
        // Stopped at once, before the script prints anything.
        other.StopTurn();
        await ReadAll(stream);

        Assert.Equal("*Stopped before finishing. This reply is not saved.*", other.Messages.Last().Content);
    }

    [Fact]
    public async Task AChatThatIsNotReadySendsNothingAndSaysWhy()
    {
        // A reason given by readiness is passed through, and without one the client's default
        // sentence is used. Nothing is sent either way: no messages and no coordinator snapshot
        // for Owner.
        foreach ((Readiness readiness, string expected) in new[]
        {
            (new Readiness(false, "The agent program is missing."), "The agent program is missing."),
            (new Readiness(false), "The agent chat is not ready yet.")
        })
        {
            using ServiceProvider services = Services(Agent("echo hi"), readiness: readiness);
            using CommandLineChatClient client = Client(services);

            ChatStreamEvent note = Assert.Single(await ReadAll(client.SendMessage("Hi")));

            Assert.Equal(ChatStreamEventType.Note, note.Type);
            Assert.Equal(expected, note.ErrorMessage);
            Assert.Empty(client.Messages);
            Assert.Null(services.GetRequiredService<IAgentSessionCoordinator>().Snapshot(Owner));
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ARunningTurnIsPickedUpOnceAndEndsWithTheStoredConversation(bool startedBeforeOpen)
    {
        CommandLineSettings settings = Agent("echo 'First'\n" + WaitForRelease + "\necho 'Second'");
        using ServiceProvider services = Services(settings);
        using CommandLineChatClient sender = Client(services);
        using CommandLineChatClient screen = Client(services);
        // Continuations run asynchronously so the event handler does not run test code on the
        // thread that fires it.
        TaskCompletionSource available = new(TaskCreationOptions.RunContinuationsAsynchronously);
        screen.RunningTurnAvailable += () => available.TrySetResult();

        // Covers a turn already running when the screen opens and one started after opening, which
        // RunningTurnAvailable signals.
        if (startedBeforeOpen)
        {
            await ReadAll(sender.SendMessage("Hi"), ChatStreamEventType.Text);
            await screen.Open();
        }
        else
        {
            await screen.Open();
            _ = sender.SendMessage("Hi");
            await available.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }

        // The running turn can be taken once; a second take returns null.
        var followed = screen.TakeRunningTurn();
        Assert.NotNull(followed);
        Assert.Null(screen.TakeRunningTurn());

        Release(settings);
        List<ChatStreamEvent> events = await ReadAll(followed);

        // The followed stream holds the whole reply, including First from before the pickup, then
        // Done, and the screen's messages match it.
        Assert.Equal("First\n\nSecond", TextOf(events));
        Assert.Equal(ChatStreamEventType.Done, events.Last().Type);
        Assert.Equal(["Hi", "First\n\nSecond"], screen.Messages.Select(m => m.Content));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AFollowedTurnThatFailedKeepsItsFailureLineOnlyWhenRetryable(bool retryable)
    {
        CommandLineSettings settings = Agent($$"""
            echo 'First'
            {{WaitForRelease}}
            echo '{"kind":"failed","text":"Boom","isRetryable":{{(retryable ? "true" : "false")}}}'
            """);
        using ServiceProvider services = Services(settings);
        using CommandLineChatClient sender = Client(services);
        using CommandLineChatClient screen = Client(services);

        await ReadAll(sender.SendMessage("Hi"), ChatStreamEventType.Text);
        await screen.Open();
        Release(settings);
        ChatStreamEvent note = (await ReadAll(screen.TakeRunningTurn()!)).Last();

        Assert.Equal("Boom", note.ErrorMessage);
        Assert.Equal(retryable, note.IsRetryable);
        // The failure line stays among the screen's messages only when it is retryable.
        Assert.Equal(retryable ? ["Hi", "First", "Boom"] : ["Hi", "First"], screen.Messages.Select(m => m.Content));
    }
}
