// Stand-in for the agent drivers package: owners, the events a run raises, and chat attachments.
namespace TELTATRO.Agents.Drivers
{
    /// <summary>Which agent a chat talks to: the kind of item and its ID.</summary>
    public readonly record struct AgentOwnerKey(string Kind, string ID);

    public enum AgentEventKind { message, toolStarted, toolFinished, stopped, failed, ended }

    /// <summary>One thing a run reported: a piece of the reply, a tool, or how the run ended.</summary>
    public sealed record AgentEvent(AgentEventKind Kind, DateTimeOffset At)
    {
        public string? Text { get; init; }
        public string? ToolName { get; init; }
        public string? ToolInput { get; init; }
        public bool IsToolError { get; init; }
        public bool IsRetryable { get; init; }

        /// <summary>Whether the event ends the run.</summary>
        public bool IsTerminal => Kind is AgentEventKind.stopped or AgentEventKind.failed or AgentEventKind.ended;
    }

    /// <summary>An owner's last run as it stands: its session, whether it still runs, and its events so far.</summary>
    public sealed record AgentRunSnapshot(Guid SessionID, bool IsRunning, IReadOnlyList<AgentEvent> Events);
}

namespace TELTATRO.Agents.Drivers.Attachments
{
    public sealed record AttachmentDraft(string FileName, byte[] Content);

    public sealed record SaveChatAttachmentsRequest(AgentOwnerKey Owner, string ConversationID, IReadOnlyList<AttachmentDraft> Drafts);

    public sealed record SavedAttachment(string WorkingDirectoryRelativePath);

    /// <summary>Keeps the files attached to a conversation.</summary>
    public interface IChatAttachmentStore
    {
        Task<IReadOnlyList<SavedAttachment>> Save(SaveChatAttachmentsRequest request, CancellationToken ct);

        Task Delete(AgentOwnerKey owner, string conversationID, CancellationToken ct);
    }
}
