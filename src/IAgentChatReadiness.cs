using TELTATRO.Agents.Drivers.CommandLine;

namespace TELTATRO.Agents.Client.CommandLine;

/// <summary>
/// Whether the work agent can be used right now.
/// </summary>
public interface IAgentChatReadiness
{
    /// <summary>
    /// When false, BlockedReason holds the sentence that explains why.
    /// </summary>
    bool IsReady { get; }
    /// <summary>Plain-sentence reason, or null when ready.</summary>
    string? BlockedReason { get; }
}
