using TELTATRO.Agents.Drivers;
using TELTATRO.Agents.Drivers.CommandLine;
using TELTATRO.Agents.Drivers.CommandLine.Sessions;
using TELTATRO.Agents.Client.Widget;
using TELTATRO.Agents.Client.Widget.ChatPanel;
using TELTATRO.Agents.Client.Widget.Models;
using TELTATRO.Agents.Core;
using TELTATRO.Common.Logging;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TELTATRO.Agents.Client.CommandLine;

/// <summary>
/// Chat UI backed by <see cref="CommandLineChatClient"/>, rendered with the shared
/// <see cref="ChatPanelView"/>.
/// </summary>
/// <remarks>
/// Pass <see cref="Owner"/>; the panel rebuilds its client when that changes.
/// </remarks>
public class CommandLineChatPanel : ComponentBase, IDisposable
{
    [Parameter, EditorRequired] public AgentOwnerKey Owner { get; set; }
    [Parameter] public string Title { get; set; } = "";
    /// <summary>Visual theme (defaults to the host-embeddable theme).</summary>
    [Parameter] public string Theme { get; set; } = "host";
    /// <summary>How messages are shaped (bubbles by default — the conversational look).</summary>
    [Parameter] public ChatMessageLayout MessageLayout { get; set; } = ChatMessageLayout.Bubble;
    /// <summary>Whether the toolbar lets people choose the model.</summary>
    [Parameter] public bool ShowModelPicker { get; set; } = true;

    /// <summary>
    /// Which icon set the panel uses (outlined by default).
    /// </summary>
    [Parameter] public ChatIconSet IconSet { get; set; } = ChatIconSet.Outlined;

    /// <summary>
    /// Optional conversation starters: prompt chips, or the welcome's work steps under
    /// the "Business" persona.
    /// </summary>
    [Parameter] public IReadOnlyList<string>? QuickPrompts { get; set; }

    /// <summary>
    /// The editor's linked media files for this chat, handed to the client as its
    /// selected media.
    /// </summary>
    [Parameter] public IReadOnlyList<string>? MediaPaths { get; set; }

    /// <summary>Which mode to render: "Business" turns the quick prompts into welcome actions.</summary>
    [Parameter] public string? Persona { get; set; }
    /// <summary>Composer placeholder text.</summary>
    [Parameter] public string? Placeholder { get; set; }

    /// <summary>Empty-state text passed to the chat view.</summary>
    [Parameter] public string? EmptyText { get; set; }
    /// <summary>Quiet hint above the chat's composer.</summary>
    [Parameter] public string? ComposerHint { get; set; }

    /// <summary>Fewest lines the composer shows.</summary>
    [Parameter] public int ComposerMinLines { get; set; }

    /// <summary>Hides tool failures that were later recovered.</summary>
    [Parameter] public bool HideRecoveredToolFailures { get; set; }

    /// <summary>Controls rendered in the chat's header.</summary>
    [Parameter] public RenderFragment? HeaderActions { get; set; }

    /// <summary>Rendered directly above the composer.</summary>
    [Parameter] public RenderFragment? AboveComposer { get; set; }

    /// <summary>
    /// Related owners' chats, listed for switching; the composer freezes while one of
    /// those is open.
    /// </summary>
    [Parameter] public Func<CancellationToken, Task<IReadOnlyList<AgentOwnerKey>>>? RelatedOwners { get; set; }

    /// <summary>Fired after this owner's history was cleared.</summary>
    [Parameter] public EventCallback OnHistoryCleared { get; set; }

    /// <summary>Rendered in the host-notices strip above the message list.</summary>
    [Parameter] public RenderFragment? Notices { get; set; }

    /// <summary>Fires when the conversation's turn state changes.</summary>
    [Parameter] public EventCallback<ChatTurnState> OnTurnStateChanged { get; set; }

    /// <summary>Fires with each conversation's own running state — host hint.</summary>
    [Parameter] public EventCallback<bool> OnStreamingChanged { get; set; }

    /// <summary>Fires with every turn's outcome.</summary>
    [Parameter] public EventCallback<ChatTurnOutcome> OnTurnFinished { get; set; }

    [Inject] private IErrorLogger Logger { get; set; } = null!;
    [Inject] private CommandLineChatClientFactory ClientFactory { get; set; } = null!;

    /// <summary>Set when loading the conversations failed (distinct from one empty).</summary>
    private ChatLoadFailure? _loadFailure;

    /// <summary>
    /// Stays null until the first history read finishes, and again while a new owner's history
    /// is read, and the render shows the loading hint until then.
    /// </summary>
    private CommandLineChatClient? _client;
    private ChatPanelView? _view;
    private IList<WelcomeAction> _welcomeActions = new List<WelcomeAction>();
    private IReadOnlyList<string> _chips = Array.Empty<string>();
    private bool _isDisposed;

    /// <summary>Whether the embedded view can send right now (host composers use this).</summary>
    public bool CanSendNow => _view?.CanSend ?? false;

    /// <summary>
    /// Sends a prompt through the embedded view with the given media, e.g. from a
    /// host-owned composer.
    /// </summary>
    public async Task SendNow(string prompt, IReadOnlyList<string>? mediaPaths)
    {
        // Does nothing while the panel is loading, before the view reference is captured, or while
        // the view cannot send.
        if (_client is null || _view is null || !_view.CanSend) return;
        // Sets the media on the client before sending. This lasts only until the next parameter
        // set, which puts MediaPaths back.
        _client.SelectedMediaPaths = mediaPaths ?? Array.Empty<string>();
        await _view.Send(prompt, mediaPaths);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // OnParametersSetAsync assigns the client only after OpenHistory returns, so the loading hint
        // covers the whole read, on the first open and after an owner switch.
        if (_client is null)
        {
            builder.AddMarkupContent(0, "<p class=\"b3chat-hint\">Loading the conversation&hellip;</p>");
        }
        else
        {
            builder.OpenComponent<ChatPanelView>(1);
            builder.AddComponentParameter(2, "AgentChatClient", _client);
            builder.AddComponentParameter(3, "Persona", Persona);
            builder.AddComponentParameter(4, "Title", Title);
            builder.AddComponentParameter(5, "Theme", Theme);
            builder.AddComponentParameter(6, "MessageLayout", MessageLayout);
            builder.AddComponentParameter(7, "IconSet", IconSet);

            // This panel never offers the block catalog, whatever the host sets.
            builder.AddComponentParameter(8, "ShowBlockCatalog", false);
            builder.AddComponentParameter(9, "ShowModelPicker", ShowModelPicker);
            builder.AddComponentParameter(10, "WelcomeActions", _welcomeActions);
            builder.AddComponentParameter(11, "QuickPrompts", _chips);
            builder.AddComponentParameter(12, "Placeholder", Placeholder);
            builder.AddComponentParameter(13, "EmptyText", EmptyText);
            builder.AddComponentParameter(14, "ComposerHint", ComposerHint);
            builder.AddComponentParameter(15, "ComposerMinLines", ComposerMinLines);

            builder.AddComponentParameter(16, "HideRecoveredToolFailures", HideRecoveredToolFailures);
            builder.AddComponentParameter(17, "HeaderActions", HeaderActions);
            // Takes the panel's own strip rather than the AboveComposer parameter, so the read-only
            // note always comes before the host's content.
            builder.AddComponentParameter(18, "AboveComposer", ComposerTop);
            builder.AddComponentParameter(19, "Notices", Notices);
            builder.AddComponentParameter(20, "OnTurnStateChanged", OnTurnStateChanged);

            builder.AddComponentParameter(21, "OnStreamingChanged", OnStreamingChanged);
            builder.AddComponentParameter(22, "OnTurnFinished", OnTurnFinished);
            // The attachment limits are fixed to the command-line set and are not a parameter.
            builder.AddComponentParameter(23, "AttachmentLimits", AttachmentLimits.CommandLine);
            builder.AddComponentParameter(24, "LoadFailure", _loadFailure);
            builder.AddComponentParameter(25, "OnRetryLoad", EventCallback.Factory.Create(this, RetryLoad));
            // Kind and ID are joined by a colon, so each owner keeps its own draft and switching
            // owners does not carry a half-typed message across.
            builder.AddComponentParameter(26, "DraftKey", $"{Owner.Kind}:{Owner.ID}");

            // Keyed on the client's owner, so an owner switch builds a fresh view instead of reusing
            // the old view's state.
            builder.SetKey(_client.Owner);
            // CanSendNow and SendNow rely on this reference, so both stay inert until the view has
            // rendered once.
            builder.AddComponentReferenceCapture(27, value => _view = (ChatPanelView)value);
            builder.CloseComponent();
        }
    }

    /// <summary>The panel's own top strip above the composer (read-only note, then the host's content).</summary>
    private RenderFragment ComposerTop => builder =>
    {
        if (_client?.IsViewingRelatedConversation == true)
        {
            builder.OpenElement(28, "p");
            builder.AddAttribute(29, "class", "b3chat-hint b3chat-read-only-note");
            builder.AddContent(30, CommandLineChatClient.RelatedConversationText);
            builder.CloseElement();
        }
        // Host content is added after the note and is shown whether or not the note appears.
        builder.AddContent(31, AboveComposer);
    };

    /// <summary>Loads the conversations; a FAILURE is kept distinct from an empty history.</summary>
    private async Task OpenHistory(CommandLineChatClient client)
    {
        // Cleared before every attempt so that a successful read leaves no earlier failure behind.
        _loadFailure = null;

        try
        {
            // Any exception is caught, so a failed read never stops the panel from rendering.
            await client.Open();
        }
        catch (Exception ex)
        {
            // The chat still opens EMPTY but says so — a failed read must never
            // masquerade as "no conversations" (which would invite a duplicate-creating
            // first message).
            Logger.AddToErrorLog(ex, $"The chat history for {Owner.Kind} {Owner.ID} could not be read; the chat opens empty.");
            // A blank Title falls back to a generic name in the heading.
            string who = string.IsNullOrWhiteSpace(Title) ? "The assistant" : Title;
            // The client decides from the exception whether the failure counts as retryable.
            _loadFailure = new ChatLoadFailure(who + " could not show the history",
                "The conversation could not be loaded: " + ex.Message, client.IsRetryable(ex));
        }
    }

    /// <summary>
    /// Retries the failed history load IN PLACE on the current client.
    /// </summary>
    private async Task RetryLoad()
    {
        // A retry before any client exists has nothing to reload.
        if (_client is null) return;
        _loadFailure = null;
        // Renders without the failure first, so the old notice disappears while the new attempt
        // runs. OpenHistory sets it again if this attempt also fails.
        StateHasChanged();
        // Reuses the current client, so nothing is disposed and HistoryCleared is not subscribed a
        // second time.
        await OpenHistory(_client);
    }

    protected override async Task OnParametersSetAsync()
    {
        // The client is rebuilt only when the owner changes. Every other parameter change keeps
        // the open client and its loaded history.
        if (_client is null || _client.Owner != Owner)
        {
            // The old client is disposed and let go before the new one opens its history, so
            // nothing renders or sends with it meanwhile.
            _client?.Dispose();
            _client = null;
            _view = null;
            CommandLineChatClient created = ClientFactory.Create(Owner);
            // The history opens before the client is stored, so the view never receives a client
            // that has not finished loading.
            await OpenHistory(created);
            // A panel disposed, or switched to yet another owner, during the read never stores
            // this client, so it is disposed here.
            if (_isDisposed || created.Owner != Owner)
            {
                created.Dispose();
                return;
            }
            created.HistoryCleared += OnClientHistoryCleared;
            _client = created;
        }

        // These two are reapplied on every parameter set so the client follows the parent. A null
        // MediaPaths becomes an empty list.
        _client.RelatedOwners = RelatedOwners;
        _client.SelectedMediaPaths = MediaPaths ?? Array.Empty<string>();

        // Under the Business persona the quick prompts become welcome actions
        // instead of prompt chips.
        IReadOnlyList<string> prompts = QuickPrompts ?? Array.Empty<string>();
        // The persona match ignores case. A null or other persona keeps the prompts as chips.
        bool business = string.Equals(Persona, "Business", StringComparison.OrdinalIgnoreCase);
        _chips = business ? Array.Empty<string>() : prompts;
        // Exactly one of the two lists is filled, and both are rebuilt each time. For example,
        // three prompts become actions with IDs quick-0, quick-1 and quick-2.
        _welcomeActions = business
            ? prompts.Select((prompt, index) => new WelcomeAction
                {
                    ID = $"quick-{index}",
                    Label = prompt,
                    Icon = "chat",
                    StarterPrompt = prompt
                }).ToList()
            : new List<WelcomeAction>();
    }

    private void OnClientHistoryCleared()
    {
        // The client may raise this outside the renderer's context, so InvokeAsync dispatches it.
        // The task is not awaited, so the client does not wait on the host's handler.
        _ = InvokeAsync(() => OnHistoryCleared.InvokeAsync());
    }

    /// <summary>
    /// Only the client is disposed here, because the renderer disposes the child view itself.
    /// </summary>
    public void Dispose()
    {
        _isDisposed = true;
        _client?.Dispose();
    }
}
