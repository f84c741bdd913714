/*
 * Checks the command-line chat client's conversation handling on a host that TestHost builds
 * around a shell-script agent. The areas covered are how attached and selected files are named in
 * the stored prompt, how the list merges own and related owners' sessions, renaming, new chats,
 * opening, deleting and the model choice. Each test builds its own service provider and clients,
 * sends through Sent or SendMessage, then checks the client's state and what the session queries,
 * working directory or logger hold. Scripts that wait for Release keep a reply running so a test
 * can act on it mid-turn. Deleting the go file makes the next turn wait again.
 */
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Agents.Client.CommandLine;
using TELTATRO.Agents.Client.Widget.Models;
using TELTATRO.Agents.Drivers;
using TELTATRO.Agents.Drivers.Attachments;
using TELTATRO.Agents.Drivers.CommandLine;
using TELTATRO.Agents.Drivers.CommandLine.Sessions;
using TELTATRO.Common.Logging;
using static Tests.TestHost;

namespace Tests;

public class ConversationTests
{
    /// <summary>
    /// Same Kind as TestHost.Owner but another ID; it counts as related only where a test lists it
    /// in RelatedOwners.
    /// </summary>
    private static readonly AgentOwnerKey Other = new("Item", "2");

    [Fact]
    public void APromptNamesOnlyTheFilesThatAreNotBlank()
    {
        // Blank names are dropped, so a.png, a blank and b.txt give one Files line after a break;
        // with only blanks the prompt stays as typed, with no Files line.
        Assert.Equal("Look\nFiles: a.png, b.txt", CommandLineChatClient.PromptWithFiles("Look", ["a.png", " ", "b.txt"]));
        Assert.Equal("Look", CommandLineChatClient.PromptWithFiles("Look", [" "]));
    }

    [Fact]
    public async Task StoredFilesGoWithTheNextTurnAndSelectedMediaWithEveryTurn()
    {
        CommandLineSettings settings = Agent("echo ok");
        using ServiceProvider services = Services(settings);
        using CommandLineChatClient client = Client(services);
        // Selected media are kept on the client and, as checked below, follow the stored
        // attachments on every turn.
        client.SelectedMediaPaths = ["media/m.png"];

        // Storing before any turn gives the client a current conversation, whose ID names the
        // folder; the paths come back relative to the working directory.
        IReadOnlyList<string> paths = await client.StoreAttachmentsForNextTurn(new([new("a.txt", "A"u8.ToArray()), new("b.txt", "B"u8.ToArray())]), default);
        string id = client.CurrentConversationID!;

        Assert.Equal(Path.Combine("attachments", "Item-1", id, "a.txt"), paths[0]);
        Assert.Equal("B", File.ReadAllText(Path.Combine(settings.WorkingDirectory, paths[1])));

        // The first turn goes to the conversation the store call created, so Sent returns that
        // same ID.
        Assert.Equal(id, await Sent(client, "Look"));
        await Sent(client, "Again");

        // Only user messages are compared: the first prompt names both stored paths then the
        // media, the second only the media, so stored files go with one turn only.
        IReadOnlyList<AgentMessage> stored = await services.GetRequiredService<IAgentSessionQueries>().Messages(Guid.Parse(id));
        Assert.Equal([$"Look\nFiles: {paths[0]}, {paths[1]}, media/m.png", "Again\nFiles: media/m.png"],
            stored.Where(m => m.Role == AgentMessageRole.user).Select(m => m.Text));
    }

    [Fact]
    public async Task TheListHoldsOwnAndRelatedConversationsNewestFirstAndARelatedOneIsReadOnly()
    {
        using ServiceProvider services = Services(Agent("echo ok"));
        using CommandLineChatClient client = Client(services);
        using CommandLineChatClient related = Client(services, Other);
        IAgentSessionCoordinator coordinator = services.GetRequiredService<IAgentSessionCoordinator>();

        // Only the first line, First topic, becomes the automatic title.
        await Sent(client, "First topic\nwith more");
        // Creating and then setting a conversation with no messages moves the client on, so the
        // next send opens a second session.
        client.SetConversation(await client.CreateConversation(), new());
        await client.RenameConversation(await Sent(client, "Second topic"), "Chosen");
        // Through the coordinator, a third, empty session for Owner is made current; it is listed
        // as New Chat and stays current after the client views a related conversation.
        await coordinator.NewChat(Owner);
        Guid untitled = await coordinator.EnsureConversation(Owner, default);
        string relatedID = await Sent(related, "Related topic");
        // Other appears twice and Owner itself is included, yet the list holds each conversation
        // once.
        client.RelatedOwners = _ => Task.FromResult<IReadOnlyList<AgentOwnerKey>>([Other, Owner, Other]);

        List<ConversationInfo> list = await client.ListConversations();

        // Newest first: the related one was made last, then the untitled one, Chosen, then First
        // topic; only the renamed one has a UserTitle.
        Assert.Equal(["Related topic", "New Chat", "Chosen", "First topic"], list.Select(c => c.Title));
        Assert.Equal([null, null, "Chosen", null], list.Select(c => c.UserTitle));

        // Viewing a related owner's conversation makes the client read-only: IsConfigured is false
        // and a send yields one event whose error is RelatedConversationText.
        client.SetConversation(relatedID, await client.LoadConversation(relatedID));

        Assert.True(client.IsViewingRelatedConversation);
        Assert.False(client.IsConfigured);
        Assert.Equal(CommandLineChatClient.RelatedConversationText, Assert.Single(await ReadAll(client.SendMessage("Hi"))).ErrorMessage);
        Assert.Equal(untitled, (await services.GetRequiredService<IAgentSessionQueries>().Current(Owner))!.ID);
    }

    /// <summary>
    /// Commands that only make a session current or delete it, with no title operations; registered
    /// instead of the driver's own, they make names unsupported.
    /// </summary>
    private sealed class CommandsWithoutTitles(InMemoryAgentSessionStore store) : IAgentSessionCommands
    {
        public Task MakeCurrent(Guid id, CancellationToken ct) => store.MakeCurrent(id, ct);

        public Task Delete(Guid id, CancellationToken ct) => store.Delete(id, ct);
    }

    [Fact]
    public async Task AChosenNameIsTrimmedAndCanBeTakenBack()
    {
        using ServiceProvider services = Services(Agent("echo ok"));
        using CommandLineChatClient client = Client(services);
        string id = await Sent(client, "Topic");

        // Surrounding spaces are trimmed; restoring clears the user title, so the list falls back
        // to the first message.
        await client.RenameConversation(id, "  Chosen  ");
        Assert.Equal("Chosen", await client.UserTitleOf(id));

        await client.RestoreAutomaticTitle(id);
        Assert.Null(await client.UserTitleOf(id));
        Assert.Equal("Topic", (await client.ListConversations()).Single().Title);

        // A name blank after trimming throws ArgumentException whose message starts with
        // BlankNameText.
        ArgumentException blank = await Assert.ThrowsAsync<ArgumentException>(() => client.RenameConversation(id, " "));
        Assert.StartsWith(CommandLineChatClient.BlankNameText, blank.Message);

        using ServiceProvider plain = Services(Agent("echo ok"), host => host.AddSingleton<IAgentSessionCommands>(provider => new CommandsWithoutTitles(provider.GetRequiredService<InMemoryAgentSessionStore>())));
        using CommandLineChatClient other = Client(plain);
        id = await Sent(other, "Topic");

        // Without title commands, CanRenameConversations is false and renaming throws
        // NotSupportedException carrying NamesNotKeptText.
        Assert.False(other.CanRenameConversations);
        Assert.Equal(CommandLineChatClient.NamesNotKeptText, (await Assert.ThrowsAsync<NotSupportedException>(() => other.RenameConversation(id, "Chosen"))).Message);
    }

    [Fact]
    public async Task ANewChatStopsTheRunningReplyAndTheNextTurnOpensANewSession()
    {
        // The agent prints Part, then waits for the go file, so the reply keeps running until
        // Release.
        CommandLineSettings settings = Agent("echo 'Part'\n" + WaitForRelease);
        using ServiceProvider services = Services(settings);
        using CommandLineChatClient client = Client(services);
        IAgentSessionQueries sessions = services.GetRequiredService<IAgentSessionQueries>();

        var stream = client.SendMessage("One");
        // Reading to the first Text event makes sure the turn has started and its session exists
        // before Current is read.
        await ReadAll(stream, ChatStreamEventType.Text);
        Guid first = (await sessions.Current(Owner))!.ID;

        // Creating a conversation while a reply runs stops it: the call returns an empty ID,
        // streaming ends and the stream closes without Done.
        string created = await client.CreateConversation();

        Assert.Equal("", created);
        Assert.False(client.IsStreaming);
        Assert.DoesNotContain(await ReadAll(stream), e => e.Type == ChatStreamEventType.Done);

        client.SetConversation(created, new());
        Release(settings);
        string second = await Sent(client, "Two");

        // After the stop and Release, the next turn opens a second session for Owner instead of
        // reusing the first.
        Assert.NotEqual(first.ToString(), second);
        Assert.Equal(2, (await sessions.ForOwner(Owner)).Count);
    }

    [Fact]
    public async Task OpeningAConversationMakesAnOwnOneCurrentUnlessAReplyIsRunning()
    {
        CommandLineSettings settings = Agent("echo 'Part'\n" + WaitForRelease);
        using ServiceProvider services = Services(settings);
        using CommandLineChatClient client = Client(services);
        using CommandLineChatClient unrelated = Client(services, Other);
        IAgentSessionQueries sessions = services.GetRequiredService<IAgentSessionQueries>();
        // Released up front so the first sends finish at once.
        Release(settings);
        string first = await Sent(client, "One");
        client.SetConversation(await client.CreateConversation(), new());
        string second = await Sent(client, "Two");
        string elsewhere = await Sent(unrelated, "Four");

        // Loading an own conversation returns its messages and makes it current again, moving
        // Current back from second to first.
        Assert.Equal(["One", "Part"], (await client.LoadConversation(first)).Select(m => m.Content));
        Assert.Equal(first, (await sessions.Current(Owner))!.ID.ToString());

        // With go removed, Three is still running when second is loaded, and while a reply runs
        // loading leaves the current session as it was.
        File.Delete(Path.Combine(settings.WorkingDirectory, "go"));
        await ReadAll(client.SendMessage("Three"), ChatStreamEventType.Text);
        await client.LoadConversation(second);
        Assert.Equal(first, (await sessions.Current(Owner))!.ID.ToString());

        // A GUID of no session and one of an unrelated owner's session give the same message; text
        // that is no GUID throws ArgumentException instead.
        foreach (string gone in new[] { Guid.NewGuid().ToString(), elsewhere })
            Assert.Equal("That conversation no longer exists.", (await Assert.ThrowsAsync<InvalidOperationException>(() => client.LoadConversation(gone))).Message);
        await Assert.ThrowsAsync<ArgumentException>(() => client.LoadConversation("not an ID"));
        // Lets the waiting script finish.
        Release(settings);
    }

    /// <summary>
    /// Delete always fails, to show that deleting a conversation goes on when its folder cannot be
    /// removed.
    /// </summary>
    private sealed class StuckAttachmentStore : IChatAttachmentStore
    {
        public Task<IReadOnlyList<SavedAttachment>> Save(SaveChatAttachmentsRequest request, CancellationToken ct) => throw new NotSupportedException();

        public Task Delete(AgentOwnerKey owner, string conversationID, CancellationToken ct) => throw new IOException("The folder is in use.");
    }

    /// <summary>
    /// Keeps only each entry's message text so a test can look one up.
    /// </summary>
    private sealed class ListLogger : IErrorLogger
    {
        public readonly List<string> Messages = new();

        public void AddToErrorLog(Exception exception, string message, LogMetaData? metaData = null) => Messages.Add(message);
    }

    [Fact]
    public async Task DeletingAConversationStopsItsReplyAndRemovesItAndItsFiles()
    {
        CommandLineSettings settings = Agent("echo 'Part'\n" + WaitForRelease);
        using ServiceProvider services = Services(settings);
        using CommandLineChatClient client = Client(services);
        // Storing a file first makes the conversation and its folder, which deletion must remove.
        IReadOnlyList<string> paths = await client.StoreAttachmentsForNextTurn(new([new("a.txt", "A"u8.ToArray())]), default);
        string id = client.CurrentConversationID!;
        var stream = client.SendMessage("One");
        await ReadAll(stream, ChatStreamEventType.Text);

        // Deleting with a reply running stops it, removes the session and its folder, and clears
        // the client's current conversation and messages.
        await client.DeleteConversation(id);

        Assert.DoesNotContain(await ReadAll(stream), e => e.Type == ChatStreamEventType.Done);
        Assert.Null(await services.GetRequiredService<IAgentSessionQueries>().ByID(Guid.Parse(id)));
        // The folder checked is the stored file's parent, attachments/Item-1/<id>.
        Assert.False(Directory.Exists(Path.GetDirectoryName(Path.Combine(settings.WorkingDirectory, paths[0]))));
        Assert.Null(client.CurrentConversationID);
        Assert.Empty(client.Messages);

        // A folder that cannot be removed is only logged: the conversation is gone all the same.
        ListLogger logger = new();
        using ServiceProvider stuck = Services(Agent("echo ok"), host => host.AddSingleton<IChatAttachmentStore>(new StuckAttachmentStore()).AddSingleton<IErrorLogger>(logger));
        using CommandLineChatClient other = Client(stuck);
        id = await Sent(other, "One");

        await other.DeleteConversation(id);

        Assert.Null(await stuck.GetRequiredService<IAgentSessionQueries>().ByID(Guid.Parse(id)));
        // The store's failure is logged under this message while the session is still removed.
        Assert.Contains($"The attached files of conversation {id} could not be removed.", logger.Messages);
    }

    [Fact]
    public async Task TheConfiguredModelIsTheOneChoice()
    {
        using ServiceProvider services = Services(Agent("echo ok", model: "small"));
        using CommandLineChatClient client = Client(services);

        // The configured model is the only model and the default, and there are no skills or
        // voices.
        Assert.Equal("small", Assert.Single(await client.LoadModels()).ID);
        Assert.Equal("small", await client.GetDefaultModel());
        Assert.Empty(await client.LoadSkills());
        Assert.Empty(await client.LoadVoices("en"));

        using ServiceProvider blank = Services(Agent("echo ok", model: " "));
        using CommandLineChatClient other = Client(blank);

        // A whitespace-only model counts as unset: no models and a null default.
        Assert.Empty(await other.LoadModels());
        Assert.Null(await other.GetDefaultModel());
    }
}
