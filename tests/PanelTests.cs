/*
 * Renders CommandLineChatPanel with bUnit over the same test host to check the loading hint, a
 * failed history load and its retry, sends from a host composer, and the read-only note.
 * GatedQueries sits in front of the in-memory session store. Setting its Gate to an unfinished
 * task holds back reads of the current session, so a test can see the panel loading before letting
 * the read go on.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Agents.Client.CommandLine;
using TELTATRO.Agents.Client.Widget;
using TELTATRO.Agents.Drivers;
using TELTATRO.Agents.Drivers.CommandLine;
using TELTATRO.Agents.Drivers.CommandLine.Sessions;
using static Tests.TestHost;

namespace Tests;

public class PanelTests : BunitContext
{
    private static readonly AgentOwnerKey Other = new("Item", "2");

    /// <summary>The host's own session queries, whose reads of the current session wait for Gate.</summary>
    private sealed class GatedQueries(InMemoryAgentSessionStore store) : IAgentSessionQueries
    {
        /// <summary>
        /// Awaited at the start of each Current call: an unfinished task holds the read and a
        /// faulted one makes it throw.
        /// </summary>
        public Task Gate = Task.CompletedTask;

        public async Task<AgentSession?> Current(AgentOwnerKey owner, CancellationToken ct = default)
        {
            await Gate;
            return await store.Current(owner, ct);
        }

        public Task<AgentSession?> ByID(Guid id, CancellationToken ct = default) => store.ByID(id, ct);

        public Task<IReadOnlyList<AgentSessionSummary>> ForOwner(AgentOwnerKey owner, CancellationToken ct = default) => store.ForOwner(owner, ct);

        public Task<IReadOnlyList<AgentMessage>> Messages(Guid id, CancellationToken ct = default) => store.Messages(id, ct);
    }

    /// <summary>
    /// Registers one GatedQueries and serves that same instance as IAgentSessionQueries, so the
    /// panel and the test share it; IOException failures count as retryable.
    /// </summary>
    private GatedQueries JoinGated()
    {
        Join(Services, Agent("echo 'Hello back'"), host => host
            .AddSingleton(provider => new GatedQueries(provider.GetRequiredService<InMemoryAgentSessionStore>()))
            .AddSingleton<IAgentSessionQueries>(provider => provider.GetRequiredService<GatedQueries>())
            .AddSingleton(new CommandLineDriverOptions { IsRetryableFailure = exception => exception is IOException }));

        return Services.GetRequiredService<GatedQueries>();
    }

    /// <summary>
    /// Sends through a short-lived client and reads the whole reply, leaving history for the panel
    /// to load.
    /// </summary>
    private async Task<string> Sent(AgentOwnerKey owner, string text)
    {
        using CommandLineChatClient client = Services.GetRequiredService<CommandLineChatClientFactory>().Create(owner);
        return await TestHost.Sent(client, text);
    }

    [Fact]
    public async Task ThePanelShowsTheLoadingHintThenTheOwnersConversation()
    {
        GatedQueries queries = JoinGated();
        await Sent(Owner, "Hi");
        TaskCompletionSource opened = new();
        // Set after seeding, so only the panel's own read of the current session waits.
        queries.Gate = opened.Task;

        var cut = Render<CommandLineChatPanel>(parameters => parameters.Add(panel => panel.Owner, Owner));
        Assert.Contains("Loading the conversation", cut.Markup);

        opened.SetResult();
        // Completing the gate lets the load finish, showing the seeded user and assistant messages
        // in order.
        cut.WaitForAssertion(() => Assert.Equal(["Hi", "Hello back"], cut.FindAll(".chat-message").Select(m => m.TextContent.Trim())));

        TaskCompletionSource switched = new();
        queries.Gate = switched.Task;
        // Switching Owner loads again and blocks sending until that load ends.
        cut.Render(parameters => parameters.Add(panel => panel.Owner, Other).Add(panel => panel.Persona, "Business").Add(panel => panel.QuickPrompts, ["Plan the day"]));
        Assert.Contains("Loading the conversation", cut.Markup);
        Assert.False(cut.Instance.CanSendNow);

        switched.SetResult();
        // Other has no history, so its quick prompt shows as a welcome action and not as a
        // separate quick-prompt button.
        cut.WaitForAssertion(() => Assert.Equal("Plan the day", cut.Find(".chat-welcome-action").TextContent));
        Assert.Empty(cut.FindAll(".chat-message"));
        Assert.Empty(cut.FindAll(".chat-quick-prompt"));
    }

    [Fact]
    public void AHistoryThatCannotBeReadIsShownAndTryAgainReloadsIt()
    {
        GatedQueries queries = JoinGated();
        // A faulted gate makes the history read throw; the panel shows a failure naming its Title
        // along with the exception text.
        queries.Gate = Task.FromException(new IOException("The disk is gone."));

        var cut = Render<CommandLineChatPanel>(parameters => parameters.Add(panel => panel.Owner, Owner).Add(panel => panel.Title, "Helper"));
        cut.WaitForAssertion(() => Assert.Contains("Helper could not show the history", cut.Find(".chat-load-failure").TextContent));
        Assert.Contains("The conversation could not be loaded: The disk is gone.", cut.Markup);

        // Clearing the gate before Try again lets the reload succeed, and with no stored session
        // the empty state shows.
        queries.Gate = Task.CompletedTask;
        cut.Find(".chat-retry").Click();

        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".chat-load-failure")));
        Assert.Contains("chat-empty", cut.Markup);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AHostComposerSendsThroughThePanelOnlyWhileTheAgentIsReady(bool isReady)
    {
        Join(Services, Agent("echo 'Hello back'"), readiness: new Readiness(isReady));

        var cut = Render<CommandLineChatPanel>(parameters => parameters.Add(panel => panel.Owner, Owner));
        cut.WaitForAssertion(() => cut.FindComponent<ChatPanelView>());
        // CanSendNow follows the host's readiness; a send while not ready adds no messages.
        Assert.Equal(isReady, cut.Instance.CanSendNow);

        // Run through the renderer's dispatcher because the send changes component state.
        await cut.InvokeAsync(() => cut.Instance.SendNow("Hi", null));

        cut.WaitForAssertion(() => Assert.Equal(isReady ? ["Hi", "Hello back"] : [], cut.FindAll(".chat-message").Select(m => m.TextContent.Trim())));
    }

    [Fact]
    public async Task ARelatedConversationShowsTheReadOnlyNoteAboveTheComposer()
    {
        Join(Services, Agent("echo 'Hello back'"));
        string related = await Sent(Other, "Elsewhere");

        var cut = Render<CommandLineChatPanel>(parameters => parameters
            .Add(panel => panel.Owner, Owner)
            .Add(panel => panel.RelatedOwners, _ => Task.FromResult<IReadOnlyList<AgentOwnerKey>>([Other])));
        // The panel's inner view exposes the client it built, which the test drives directly; the
        // extra render shows the note.
        var client = (CommandLineChatClient)cut.WaitForComponent<ChatPanelView>().Instance.AgentChatClient;
        Assert.Empty(cut.FindAll(".b3chat-read-only-note"));

        client.SetConversation(related, await client.LoadConversation(related));
        cut.Render();

        Assert.Equal(CommandLineChatClient.RelatedConversationText, cut.Find(".b3chat-read-only-note").TextContent);
        Assert.False(cut.Instance.CanSendNow);
    }
}
