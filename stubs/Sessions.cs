// Stand-in for the command-line driver's session store: sessions and their messages, kept in memory.
namespace TELTATRO.Agents.Drivers.CommandLine.Sessions;

public enum AgentMessageRole { user, assistant, system, toolResult }

/// <summary>Who started a turn, and where they can be found.</summary>
public sealed record AgentMessageFrom(string Speaker, string? Link);

public sealed record AgentMessage(AgentMessageRole Role, string Text, AgentMessageFrom? From = null);

/// <summary>One conversation with an owner's agent; Title is the agent's topic, UserTitle the chosen name.</summary>
public sealed record AgentSession(Guid ID, AgentOwnerKey Owner, string? Title, string? UserTitle);

public sealed record AgentSessionSummary(Guid ID, int Number, string? Title, string? UserTitle, DateTimeOffset DateCreated, DateTimeOffset DateLastActivity);

public interface IAgentSessionQueries
{
    /// <summary>The owner's current session, or null when it has none.</summary>
    Task<AgentSession?> Current(AgentOwnerKey owner, CancellationToken ct = default);

    /// <summary>The session with that ID, or null when there is none.</summary>
    Task<AgentSession?> ByID(Guid id, CancellationToken ct = default);

    Task<IReadOnlyList<AgentSessionSummary>> ForOwner(AgentOwnerKey owner, CancellationToken ct = default);

    Task<IReadOnlyList<AgentMessage>> Messages(Guid id, CancellationToken ct = default);
}

public interface IAgentSessionCommands
{
    Task MakeCurrent(Guid id, CancellationToken ct);

    Task Delete(Guid id, CancellationToken ct);
}

public interface IAgentSessionTitleCommands
{
    /// <summary>Sets the chosen name; null goes back to the agent's topic.</summary>
    Task SetUserTitle(Guid id, string? userTitle, CancellationToken ct);
}

/// <summary>
/// Keeps every session in memory, with one current session per owner and sessions numbered
/// 1, 2, 3… per owner.
/// </summary>
public sealed class InMemoryAgentSessionStore : IAgentSessionQueries, IAgentSessionCommands, IAgentSessionTitleCommands
{
    private sealed class Entry(AgentSession session, int number)
    {
        public AgentSession Session = session;
        public readonly int Number = number;
        public readonly DateTimeOffset DateCreated = DateTimeOffset.Now;
        public DateTimeOffset DateLastActivity = DateTimeOffset.Now;
        public readonly List<AgentMessage> Messages = new();
    }

    private readonly object _lock = new();
    private readonly Dictionary<Guid, Entry> _sessions = new();
    private readonly Dictionary<AgentOwnerKey, Guid> _current = new();
    private readonly Dictionary<AgentOwnerKey, int> _numbers = new();

    public Task<AgentSession?> Current(AgentOwnerKey owner, CancellationToken ct = default)
    {
        lock (_lock)
            return Task.FromResult(_current.TryGetValue(owner, out Guid id) ? _sessions[id].Session : null);
    }

    public Task<AgentSession?> ByID(Guid id, CancellationToken ct = default)
    {
        lock (_lock)
            return Task.FromResult(_sessions.TryGetValue(id, out Entry? entry) ? entry.Session : null);
    }

    public Task<IReadOnlyList<AgentSessionSummary>> ForOwner(AgentOwnerKey owner, CancellationToken ct = default)
    {
        lock (_lock)
            return Task.FromResult<IReadOnlyList<AgentSessionSummary>>(_sessions.Values
                .Where(entry => entry.Session.Owner == owner)
                .Select(entry => new AgentSessionSummary(entry.Session.ID, entry.Number, entry.Session.Title, entry.Session.UserTitle, entry.DateCreated, entry.DateLastActivity))
                .ToList());
    }

    public Task<IReadOnlyList<AgentMessage>> Messages(Guid id, CancellationToken ct = default)
    {
        lock (_lock)
            return Task.FromResult<IReadOnlyList<AgentMessage>>(_sessions.TryGetValue(id, out Entry? entry) ? entry.Messages.ToList() : []);
    }

    public Task MakeCurrent(Guid id, CancellationToken ct)
    {
        lock (_lock)
            _current[Find(id).Session.Owner] = id;

        return Task.CompletedTask;
    }

    public Task Delete(Guid id, CancellationToken ct)
    {
        lock (_lock)
        {
            if (_sessions.Remove(id, out Entry? entry) && _current.GetValueOrDefault(entry.Session.Owner) == id)
                _current.Remove(entry.Session.Owner);
        }

        return Task.CompletedTask;
    }

    public Task SetUserTitle(Guid id, string? userTitle, CancellationToken ct)
    {
        lock (_lock)
        {
            Entry entry = Find(id);
            entry.Session = entry.Session with { UserTitle = userTitle };
        }

        return Task.CompletedTask;
    }

    /// <summary>The owner's current session, created when there is none.</summary>
    public Guid EnsureCurrent(AgentOwnerKey owner)
    {
        lock (_lock)
        {
            if (_current.TryGetValue(owner, out Guid id))
                return id;

            int number = _numbers[owner] = _numbers.GetValueOrDefault(owner) + 1;
            AgentSession session = new(Guid.NewGuid(), owner, null, null);
            _sessions[session.ID] = new Entry(session, number);

            return _current[owner] = session.ID;
        }
    }

    /// <summary>Leaves the owner with no current session.</summary>
    public void ClearCurrent(AgentOwnerKey owner)
    {
        lock (_lock)
            _current.Remove(owner);
    }

    /// <summary>
    /// Adds a message; the first user message's first line becomes the session's title. A deleted
    /// session takes nothing.
    /// </summary>
    public void Add(Guid id, AgentMessage message)
    {
        lock (_lock)
        {
            if (!_sessions.TryGetValue(id, out Entry? entry))
                return;

            entry.Messages.Add(message);
            entry.DateLastActivity = DateTimeOffset.Now;

            if (message.Role == AgentMessageRole.user && entry.Session.Title is null)
                entry.Session = entry.Session with { Title = message.Text.Split('\n')[0] };
        }
    }

    private Entry Find(Guid id)
        => _sessions.GetValueOrDefault(id) ?? throw new InvalidOperationException($"There is no session {id}.");
}
