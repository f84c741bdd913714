// Stand-in for the chat widget package's client base: the shown conversation and the turn machinery.
using System.Text;
using System.Threading.Channels;
using TELTATRO.Agents.Client.Widget.Models;
using TELTATRO.Common.Logging;

namespace TELTATRO.Agents.Client.Widget.Services;

/// <summary>
/// Holds the conversation the screen shows and at most one running turn. A turn belongs to a
/// conversation, and changes the screen only while that conversation is the one shown.
/// </summary>
public abstract class ChatClientBase : IAgentChatClient, IDisposable
{
    private sealed class Turn(string? conversationID, string status, CancellationToken ct)
    {
        public string? ConversationID = conversationID;
        public string? Status = status;
        public readonly CancellationTokenSource Cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
        public readonly TaskCompletionSource Ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private readonly object _lock = new();
    private List<ChatMessage> _messages = new();
    private Turn? _turn;

    protected ChatClientBase(IErrorLogger errorLogger)
    {
        ErrorLogger = errorLogger;
    }

    protected IErrorLogger ErrorLogger { get; }

    public bool IsDisposed { get; private set; }

    /// <summary>A copy of the shown messages.</summary>
    public IReadOnlyList<ChatMessage> Messages
    {
        get
        {
            lock (_lock)
                return _messages.ToList();
        }
    }

    /// <summary>The shown conversation; null or empty means a new, empty chat.</summary>
    public string? CurrentConversationID { get; protected set; }

    public bool IsStreaming => _turn is not null;

    public string? Status => _turn?.Status;

    /// <summary>Raised after the screen was emptied.</summary>
    public event Action? HistoryCleared;

    public abstract bool IsConfigured { get; }

    protected abstract string NotConfiguredMessage { get; }

    protected virtual string ReplyingStatus => "Replying…";

    protected virtual bool IsRetryableFailure(Exception exception) => false;

    protected virtual IReadOnlyList<string> AttachedFilesForNextTurn() => Array.Empty<string>();

    protected virtual string CancelledReply(string partialReply) => partialReply;

    protected abstract Task StreamTurn(ChatTurnInput input, ChannelWriter<ChatStreamEvent> writer, StringBuilder responseText, CancellationToken ct);

    public abstract Task<List<ConversationInfo>> ListConversations(CancellationToken ct = default);

    public abstract Task<string> CreateConversation(CancellationToken ct = default);

    public abstract Task<List<ChatMessage>> LoadConversation(string conversationID, CancellationToken ct = default);

    public abstract Task<List<ModelInfo>> LoadModels(CancellationToken ct = default);

    public abstract Task<string?> GetDefaultModel(CancellationToken ct = default);

    public abstract Task<List<SkillInfo>> LoadSkills(CancellationToken ct = default);

    public abstract Task<List<VoiceInfo>> LoadVoices(string codesCsv, CancellationToken ct = default);

    protected abstract Task DeleteStoredConversation(string conversationID, CancellationToken ct);

    /// <summary>
    /// Adds the user's message and starts a turn for it; while the client is not configured, the
    /// stream holds only a note saying why.
    /// </summary>
    public ChannelReader<ChatStreamEvent> SendMessage(string text, CancellationToken ct = default)
    {
        if (!IsConfigured)
        {
            Channel<ChatStreamEvent> refused = Channel.CreateUnbounded<ChatStreamEvent>();
            refused.Writer.TryWrite(new ChatStreamEvent { Type = ChatStreamEventType.Note, ErrorMessage = NotConfiguredMessage });
            refused.Writer.Complete();
            return refused.Reader;
        }

        lock (_lock)
            _messages.Add(new ChatMessage { Role = "user", Content = text });

        ChatTurnInput input = new() { UserMessage = text, AttachedFiles = AttachedFilesForNextTurn() };

        return StartTurn((writer, responseText, token) => StreamTurn(input, writer, responseText, token), ct);
    }

    /// <summary>
    /// Runs a turn on the thread pool and returns its stream. A cancelled turn keeps its
    /// cancelled reply; any other failure is logged and ends the stream with a note.
    /// </summary>
    protected ChannelReader<ChatStreamEvent> StartTurn(Func<ChannelWriter<ChatStreamEvent>, StringBuilder, CancellationToken, Task> run, CancellationToken ct)
    {
        Channel<ChatStreamEvent> channel = Channel.CreateUnbounded<ChatStreamEvent>();
        Turn turn;

        lock (_lock)
        {
            if (_turn is not null)
                throw new InvalidOperationException("A reply is already being written.");

            turn = _turn = new Turn(Blank(CurrentConversationID), ReplyingStatus, ct);
        }

        _ = Task.Run(async () =>
        {
            StringBuilder responseText = new();

            try
            {
                await run(channel.Writer, responseText, turn.Cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                AddTurnMessage(new ChatMessage { Role = "assistant", Content = CancelledReply(responseText.ToString()) });
            }
            catch (Exception exception)
            {
                ErrorLogger.AddToErrorLog(exception, "The reply could not be finished.");
                channel.Writer.TryWrite(new ChatStreamEvent { Type = ChatStreamEventType.Note, ErrorMessage = exception.Message, IsRetryable = IsRetryableFailure(exception) });
            }
            finally
            {
                lock (_lock)
                    _turn = null;

                channel.Writer.TryComplete();
                turn.Ended.TrySetResult();
            }
        });

        return channel.Reader;
    }

    /// <summary>The running turn's conversation; null when it started in a new, empty chat.</summary>
    protected string? TurnConversationID => _turn?.ConversationID;

    /// <summary>Whether a turn runs and its conversation is the one shown.</summary>
    protected bool IsTurnOnScreen
    {
        get
        {
            lock (_lock)
                return _turn is not null && _turn.ConversationID == Blank(CurrentConversationID);
        }
    }

    /// <summary>Moves the running turn to another conversation; the screen follows when it showed the turn.</summary>
    protected void FollowTurnConversation(string conversationID)
    {
        lock (_lock)
        {
            if (_turn is null)
                return;

            if (IsTurnOnScreen)
                CurrentConversationID = conversationID;

            _turn.ConversationID = conversationID;
        }
    }

    protected void AddTurnMessage(ChatMessage message)
    {
        lock (_lock)
        {
            if (IsTurnOnScreen)
                _messages.Add(message);
        }
    }

    protected void ReplaceDisplayMessages(List<ChatMessage> messages)
    {
        lock (_lock)
        {
            if (IsTurnOnScreen)
                _messages = messages.ToList();
        }
    }

    /// <summary>A setter for the status line that works only while the turn running now runs.</summary>
    protected Action<string> CaptureTurnStatus()
    {
        Turn? turn = _turn;

        return status =>
        {
            lock (_lock)
            {
                if (turn is not null && _turn == turn)
                    turn.Status = status;
            }
        };
    }

    /// <summary>Shows a conversation.</summary>
    public void SetConversation(string? conversationID, List<ChatMessage> messages)
    {
        lock (_lock)
        {
            CurrentConversationID = conversationID;
            _messages = messages.ToList();
        }
    }

    /// <summary>Empties the screen, leaving a new, empty chat.</summary>
    public void ClearHistory()
    {
        SetConversation(null, new List<ChatMessage>());
        HistoryCleared?.Invoke();
    }

    public void StopTurn()
    {
        Turn? turn = _turn;
        turn?.Cancellation.Cancel();
    }

    /// <summary>Stops the running turn and waits until it has ended.</summary>
    protected async Task StopForNewChat(CancellationToken ct)
    {
        Turn? turn = _turn;

        if (turn is null)
            return;

        turn.Cancellation.Cancel();
        await turn.Ended.Task.WaitAsync(ct);
    }

    /// <summary>Deletes a stored conversation, and empties the screen when it was the one shown.</summary>
    public async Task DeleteConversation(string conversationID, CancellationToken ct = default)
    {
        await DeleteStoredConversation(conversationID, ct);

        if (CurrentConversationID == conversationID)
            ClearHistory();
    }

    public void Dispose()
    {
        IsDisposed = true;
        StopTurn();
        Dispose(true);
    }

    protected virtual void Dispose(bool disposing)
    {
    }

    private static string? Blank(string? conversationID) => string.IsNullOrEmpty(conversationID) ? null : conversationID;
}
