// Stand-in for the agents' core package: the attachment limits of each kind of agent.
namespace TELTATRO.Agents.Core;

/// <summary>How many files, and how large, a chat may attach.</summary>
public sealed class AttachmentLimits
{
    /// <summary>The limits for an agent that answers over a command line.</summary>
    public static AttachmentLimits CommandLine { get; } = new();
}
