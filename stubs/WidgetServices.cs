// Stand-in for the chat widget package's client contracts.
using System.Threading.Channels;
using TELTATRO.Agents.Client.Widget.Models;

namespace TELTATRO.Agents.Client.Widget.Services;

/// <summary>What the chat view asks of its client.</summary>
public interface IAgentChatClient
{
    IReadOnlyList<ChatMessage> Messages { get; }

    /// <summary>The running turn's status line, or null.</summary>
    string? Status { get; }

    bool IsStreaming { get; }

    bool IsConfigured { get; }

    ChannelReader<ChatStreamEvent> SendMessage(string text, CancellationToken ct = default);

    void StopTurn();
}

/// <summary>A client that loads what it shows when the screen opens.</summary>
public interface IResumableChatClient
{
    Task Open(CancellationToken token = default);
}

public interface IAttachmentReceivingChatClient
{
    Task<IReadOnlyList<string>> StoreAttachmentsForNextTurn(StoreAttachmentsRequest request, CancellationToken token);
}

/// <summary>A client that can hand the view a turn it did not start.</summary>
public interface IRunningTurnNotifier
{
    event Action RunningTurnAvailable;

    /// <summary>The picked-up turn's stream, once; null when there is none.</summary>
    ChannelReader<ChatStreamEvent>? TakeRunningTurn();
}

public interface IRenamingChatClient
{
    bool CanRenameConversations { get; }

    Task<string?> UserTitleOf(string conversationID, CancellationToken ct = default);

    Task RenameConversation(string conversationID, string name, CancellationToken ct = default);

    Task RestoreAutomaticTitle(string conversationID, CancellationToken ct = default);
}
