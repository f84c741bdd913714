// Stand-in for the command-line driver's attachment store: files kept inside the agent's working directory.
using TELTATRO.Agents.Drivers.Attachments;

namespace TELTATRO.Agents.Drivers.CommandLine.Attachments;

/// <summary>
/// Writes each attached file to attachments/&lt;Kind&gt;-&lt;ID&gt;/&lt;conversation&gt;/ under the
/// working directory, where the agent can open it.
/// </summary>
public sealed class WorkingDirectoryChatAttachmentStore(ICommandLineSettingsSource settings) : IChatAttachmentStore
{
    public async Task<IReadOnlyList<SavedAttachment>> Save(SaveChatAttachmentsRequest request, CancellationToken ct)
    {
        string folder = Folder(request.Owner, request.ConversationID);
        Directory.CreateDirectory(Path.Combine(settings.Current.WorkingDirectory, folder));
        List<SavedAttachment> saved = new();

        foreach (AttachmentDraft draft in request.Drafts)
        {
            string path = Path.Combine(folder, draft.FileName);
            await File.WriteAllBytesAsync(Path.Combine(settings.Current.WorkingDirectory, path), draft.Content, ct);
            saved.Add(new SavedAttachment(path));
        }

        return saved;
    }

    public Task Delete(AgentOwnerKey owner, string conversationID, CancellationToken ct)
    {
        string folder = Path.Combine(settings.Current.WorkingDirectory, Folder(owner, conversationID));

        if (Directory.Exists(folder))
            Directory.Delete(folder, recursive: true);

        return Task.CompletedTask;
    }

    private static string Folder(AgentOwnerKey owner, string conversationID)
        => Path.Combine("attachments", $"{owner.Kind}-{owner.ID}", conversationID);
}
