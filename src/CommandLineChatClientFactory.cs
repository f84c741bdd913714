using TELTATRO.Agents.Drivers;

namespace TELTATRO.Agents.Client.CommandLine;

/// <summary>
/// Builds a <see cref="CommandLineChatClient"/> for an agent owner.
/// </summary>
public sealed class CommandLineChatClientFactory
{
    private readonly CommandLineChatParts _parts;

    /// <summary>
    /// Registered as a singleton, so every client it builds shares this one set of parts and their
    /// services.
    /// </summary>
    public CommandLineChatClientFactory(CommandLineChatParts parts)
    {
        _parts = parts;
    }

    /// <summary>
    /// A client bound to the given owner. The caller disposes it when the chat
    /// switches owners or closes.
    /// </summary>
    public CommandLineChatClient Create(AgentOwnerKey owner) => new(owner, _parts);
}
