// Stand-in for the command-line driver's coordinator: runs the agent program and turns each line it prints into an event.
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using TELTATRO.Agents.Drivers.CommandLine.Sessions;

namespace TELTATRO.Agents.Drivers.CommandLine;

/// <summary>
/// Runs the settings' command in the working directory with the prompt as its last argument.
/// A printed line that is a JSON object is that event; any other line is a piece of the reply.
/// </summary>
public sealed class CommandLineAgentCoordinator(InMemoryAgentSessionStore store, ICommandLineSettingsSource settings) : IAgentSessionCoordinator
{
    private static readonly JsonSerializerOptions EventFormat = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

    private sealed class Run(Guid sessionID)
    {
        public readonly Guid SessionID = sessionID;
        public bool IsRunning = true;
        public bool IsCancelled;
        public Process? Process;
        public readonly List<AgentEvent> Events = new();
    }

    private readonly Dictionary<AgentOwnerKey, Run> _runs = new();

    public event Action<AgentOwnerKey, AgentEvent>? EventReceived;

    public async Task Send(AgentOwnerKey owner, string prompt, CancellationToken ct)
    {
        Run run;

        lock (_runs)
        {
            if (IsRunning(owner))
                throw new InvalidOperationException("The agent is already answering in this chat.");

            run = new Run(store.EnsureCurrent(owner));
            store.Add(run.SessionID, new AgentMessage(AgentMessageRole.user, prompt));
            _runs[owner] = run;
        }

        CommandLineSettings current = settings.Current;
        ProcessStartInfo start = new(current.Command)
        {
            WorkingDirectory = current.WorkingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        if (!string.IsNullOrWhiteSpace(current.Model))
        {
            start.ArgumentList.Add("--model");
            start.ArgumentList.Add(current.Model);
        }

        start.ArgumentList.Add(prompt);

        try
        {
            Directory.CreateDirectory(current.WorkingDirectory);
            lock (_runs)
            {
                run.Process = Process.Start(start)!;

                // A Cancel that came before the program started ends it now.
                if (run.IsCancelled)
                    run.Process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
            lock (_runs)
                run.IsRunning = false;
            throw;
        }

        using Process process = run.Process;
        using CancellationTokenRegistration cancellation = ct.Register(() => Cancel(owner));
        Task<string> errors = process.StandardError.ReadToEndAsync();
        List<string> reply = new();
        AgentEvent? terminal = null;

        while (await process.StandardOutput.ReadLineAsync() is string line)
        {
            AgentEvent agentEvent = Parse(line);

            if (agentEvent.IsTerminal)
            {
                terminal ??= agentEvent;
                continue;
            }

            if (agentEvent.Kind == AgentEventKind.message && !string.IsNullOrEmpty(agentEvent.Text))
                reply.Add(agentEvent.Text);
            else if (agentEvent.Kind == AgentEventKind.toolFinished)
                store.Add(run.SessionID, new AgentMessage(AgentMessageRole.toolResult, agentEvent.Text ?? ""));

            Raise(owner, run, agentEvent);
        }

        await process.WaitForExitAsync(CancellationToken.None);
        string error = (await errors).Trim();

        terminal ??= run.IsCancelled ? new AgentEvent(AgentEventKind.stopped, DateTimeOffset.Now)
            : process.ExitCode == 0 ? new AgentEvent(AgentEventKind.ended, DateTimeOffset.Now)
            : new AgentEvent(AgentEventKind.failed, DateTimeOffset.Now) { Text = error.Length > 0 ? error : $"The agent stopped with exit code {process.ExitCode}." };

        if (terminal.Kind != AgentEventKind.stopped && reply.Count > 0)
            store.Add(run.SessionID, new AgentMessage(AgentMessageRole.assistant, string.Join("\n\n", reply)));

        if (terminal.Kind == AgentEventKind.failed)
            store.Add(run.SessionID, new AgentMessage(AgentMessageRole.system, terminal.Text ?? ""));

        Raise(owner, run, terminal);
    }

    public bool IsRunning(AgentOwnerKey owner)
    {
        lock (_runs)
            return _runs.TryGetValue(owner, out Run? run) && run.IsRunning;
    }

    public AgentRunSnapshot? Snapshot(AgentOwnerKey owner)
    {
        lock (_runs)
            return _runs.TryGetValue(owner, out Run? run) ? new AgentRunSnapshot(run.SessionID, run.IsRunning, run.Events.ToList()) : null;
    }

    public void Cancel(AgentOwnerKey owner)
    {
        lock (_runs)
        {
            if (!_runs.TryGetValue(owner, out Run? run) || !run.IsRunning)
                return;

            run.IsCancelled = true;

            try
            {
                run.Process?.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
                // The program has already ended.
            }
        }
    }

    public Task NewChat(AgentOwnerKey owner)
    {
        store.ClearCurrent(owner);
        return Task.CompletedTask;
    }

    public Task<Guid> EnsureConversation(AgentOwnerKey owner, CancellationToken ct)
        => Task.FromResult(store.EnsureCurrent(owner));

    /// <summary>Logs the event, ending the run when it is terminal, and only then raises it.</summary>
    private void Raise(AgentOwnerKey owner, Run run, AgentEvent agentEvent)
    {
        lock (_runs)
        {
            run.Events.Add(agentEvent);

            if (agentEvent.IsTerminal)
                run.IsRunning = false;
        }

        EventReceived?.Invoke(owner, agentEvent);
    }

    private static AgentEvent Parse(string line)
    {
        AgentEvent plain = new(AgentEventKind.message, DateTimeOffset.Now) { Text = line };

        if (!line.TrimStart().StartsWith('{'))
            return plain;

        try
        {
            return (JsonSerializer.Deserialize<AgentEvent>(line, EventFormat) ?? plain) with { At = plain.At };
        }
        catch (JsonException)
        {
            return plain;
        }
    }
}
