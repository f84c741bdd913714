// Stand-in for the chat client package's Markdown rendering, handing on to Markdig.
using Markdig;

namespace TELTATRO.Agents.Client;

/// <summary>Turns a reply's Markdown into the HTML the chat shows.</summary>
public interface IChatMarkdownRenderer
{
    string ToHtml(string markdown);
}

/// <summary>Renders Markdown with Markdig.</summary>
public sealed class BuiltInMarkdownRenderer : IChatMarkdownRenderer
{
    public string ToHtml(string markdown) => Markdown.ToHtml(markdown);
}
