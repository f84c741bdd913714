/*
 * Hosts the Razor chat with interactive server rendering and wires a command-line agent into it;
 * one settings record, read from configuration, feeds both the driver and the readiness check.
 */
using Example.Components;
using TELTATRO.Agents.Client.CommandLine;
using TELTATRO.Agents.Drivers.CommandLine;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();

// Without configuration, the command falls back to the stubs folder's agent.sh beside the content
// root, and the working folder falls back to command-line-chat under the temp directory.
CommandLineSettings settings = new(
    builder.Configuration["Agent:Command"] ?? Path.GetFullPath(Path.Combine(builder.Environment.ContentRootPath, "..", "stubs", "agent.sh")),
    builder.Configuration["Agent:Model"],
    builder.Configuration["Agent:WorkingDirectory"] ?? Path.Combine(Path.GetTempPath(), "command-line-chat"));

builder.Services.AddCommandLineDriver(settings);
builder.Services.AddSingleton<IAgentChatReadiness>(new AgentProgramReadiness(settings));
builder.Services.AddCommandLineChatClient();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();

WebApplication app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
app.Run();

/// <summary>The chat is ready when the agent program is there.</summary>
sealed class AgentProgramReadiness(CommandLineSettings settings) : IAgentChatReadiness
{
    /// <summary>
    /// The file is checked on every read, so the chat becomes ready once the program appears.
    /// </summary>
    public bool IsReady => File.Exists(settings.Command);

    public string? BlockedReason => IsReady ? null : $"The agent program {settings.Command} was not found.";
}
