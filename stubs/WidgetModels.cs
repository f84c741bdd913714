// Stand-in for the chat widget package's models: what the chat screen shows and streams.
using TELTATRO.Agents.Drivers.Attachments;

namespace TELTATRO.Agents.Client.Widget
{
    public enum ChatMessageLayout { Bubble }

    public enum ChatIconSet { Outlined }
}

namespace TELTATRO.Agents.Client.Widget.ChatPanel
{
    /// <summary>A button on the empty chat that starts a turn with its prompt.</summary>
    public sealed class WelcomeAction
    {
        public string ID { get; set; } = "";
        public string Label { get; set; } = "";
        public string Icon { get; set; } = "";
        public string StarterPrompt { get; set; } = "";
    }
}

namespace TELTATRO.Agents.Client.Widget.Models
{
    /// <summary>One line of the chat; Role is "user", "assistant" or "system".</summary>
    public sealed class ChatMessage
    {
        public string Role { get; set; } = "";
        public string Content { get; set; } = "";
        public ChatMessageFrom? From { get; set; }
    }

    public sealed record ChatMessageFrom(string Speaker, string? Link);

    public enum ChatStreamEventType { Text, ToolUse, ToolResult, Note, Done }

    /// <summary>One piece of a streaming reply.</summary>
    public sealed class ChatStreamEvent
    {
        public ChatStreamEventType Type { get; set; }
        public string? Content { get; set; }
        public string? ToolName { get; set; }
        public string? Label { get; set; }
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public bool IsRetryable { get; set; }
    }

    /// <summary>What one turn sends: the user's words and the files attached to them.</summary>
    public sealed class ChatTurnInput
    {
        public string UserMessage { get; set; } = "";
        public IReadOnlyList<string>? AttachedFiles { get; set; }
    }

    public sealed class ConversationInfo
    {
        public string ID { get; set; } = "";
        public string Title { get; set; } = "";
        public string? UserTitle { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public sealed class ModelInfo
    {
        public string ID { get; set; } = "";
        public string Name { get; set; } = "";
    }

    public sealed class SkillInfo;

    public sealed class VoiceInfo;

    public sealed record StoreAttachmentsRequest(IReadOnlyList<AttachmentDraft> Drafts);

    /// <summary>Why the history could not be shown, and whether trying again may help.</summary>
    public sealed record ChatLoadFailure(string Title, string Message, bool IsRetryable);

    public enum ChatTurnState { Idle, Replying }

    public enum ChatTurnOutcome { Completed, Stopped, Failed }
}
