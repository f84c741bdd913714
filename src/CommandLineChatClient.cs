using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using TELTATRO.Agents.Client.Widget.Models;
using TELTATRO.Agents.Client.Widget.Services;
using TELTATRO.Agents.Drivers;
using TELTATRO.Agents.Drivers.Attachments;
using TELTATRO.Agents.Drivers.CommandLine;
using TELTATRO.Agents.Drivers.CommandLine.Sessions;

namespace TELTATRO.Agents.Client.CommandLine
{
	/// <summary>
	/// Adapts a local agent that answers over a command line to the chat screen.
	/// <para>
	/// A reply streams while the agent works: the running turn's arrivals are relayed
	/// to the chat as they happen, and a turn already under way is picked up when the
	/// screen opens or when the agent starts one while the screen is idle.
	/// </para>
	/// </summary>
	public sealed class CommandLineChatClient : ChatClientBase, IResumableChatClient, IAttachmentReceivingChatClient, IRunningTurnNotifier, IRenamingChatClient
	{
		public const string FilesLinePrefix = "\nFiles: ";

		// The separator is written once, beginning from the second fragment, so the
		// wire stream and every replayed view carry one break between two fragments of
		// the same reply — and exactly none where there is nothing to join.
		public const string TextSeparator = "\n\n";
		public const string RepliesStatus = "Replying…";
		public const string StoppedNoteText = "Stopped before finishing. This reply is not saved.";
		public const string UnexplainedFailureText = "The agent could not finish this reply.";

		public const string BlankNameText = "A chat name cannot be blank.";
		public const string NamesNotKeptText = "This chat's store cannot keep a chosen name.";
		public const string RelatedConversationText = "This conversation belongs to another chat of the same item. Start a new chat, or open one of this chat's conversations, to write here.";
		private readonly CommandLineChatParts _parts;
		private readonly CancellationTokenSource _disposal = new CancellationTokenSource();
		private readonly object _attachmentLock = new object();
		private List<string> _attachmentPaths = new List<string>();
		private readonly ConcurrentDictionary<Guid, byte> _relatedSessionIDs = new ConcurrentDictionary<Guid, byte>();
		private readonly object _idleLock = new object();

		// What the agent is using, exactly as the driver named it, held between the
		// event that announces the tool and the one that reports its outcome: the
		// wording of a failure needs both pieces.
		private string _toolName;
		private string _toolInput;
		private ChannelReader<ChatStreamEvent> _resumedTurn;
		private bool _isOpened;
		private bool _isListeningWhileIdle;
		private int _isPickingUp; // 0/1; one follower at a time, however many events the turn produces

		/// <param name="owner">Which agent this chat talks to.</param>
		public CommandLineChatClient(AgentOwnerKey owner, CommandLineChatParts parts)
			: base(parts.Logger)
		{
			Owner = owner;
			_parts = parts;
		}

		/// <summary>Which agent this chat talks to.</summary>
		public AgentOwnerKey Owner
		{
			get;
		}

		/// <summary>Files picked for the next turn besides the stored attachments.</summary>
		public IReadOnlyList<string> SelectedMediaPaths
		{
			get;
			set;
		} = Array.Empty<string>();

		/// <summary>The other chats whose conversations are listed with this chat's own.</summary>
		public Func<CancellationToken, Task<IReadOnlyList<AgentOwnerKey>>> RelatedOwners
		{
			get;
			set;
		}

		/// <summary>Whether the shown conversation belongs to another, related chat.</summary>
		public bool IsViewingRelatedConversation
			=> Guid.TryParse(CurrentConversationID, out Guid sessionID) && _relatedSessionIDs.ContainsKey(sessionID);

		/// <summary>
		/// Also false while a related chat's conversation is shown, so the screen refuses to send
		/// and shows RelatedConversationText.
		/// </summary>
		public override bool IsConfigured
			=> _parts.Readiness.IsReady && !IsViewingRelatedConversation;

		protected override string NotConfiguredMessage
			=> IsViewingRelatedConversation
				? RelatedConversationText
				: _parts.Readiness.BlockedReason ?? "The agent chat is not ready yet.";

		protected override string ReplyingStatus => RepliesStatus;

		protected override bool IsRetryableFailure(Exception exception)
			=> IsRetryable(exception);

		/// <summary>
		/// Whether the turn that just ended stopped without answering: the system was
		/// unavailable, or the gateway refused the turn's size, so the same words may
		/// well succeed later or in a shorter chat.
		/// </summary>
		public bool IsRetryable(Exception exception)
			=> _parts.IsRetryableFailure?.Invoke(exception) ?? false;

		/// <summary>
		/// What is sent for a turn: the words the user typed, then where any attached
		/// file now lives inside the working directory. The agent has no picture of
		/// this chat, so only a path names a file it can read.
		/// </summary>
		public static string PromptWithFiles(string text, IReadOnlyList<string> mediaPaths)
		{
			// Blank paths are dropped. For example, "Look" with ["a.png", " ", "b.txt"] gives
			// "Look\nFiles: a.png, b.txt", and with no named paths the text is sent unchanged.
			List<string> named = mediaPaths.Where(path => !string.IsNullOrWhiteSpace(path)).ToList();

			return named.Count == 0
				? text
				: text + FilesLinePrefix + string.Join(", ", named);
		}

		/// <summary>
		/// Stores attachments where the agent reads them and queues their words for the next turn.
		/// </summary>
		public async Task<IReadOnlyList<string>> StoreAttachmentsForNextTurn(StoreAttachmentsRequest request, CancellationToken token)
		{
			// The conversation must exist first, because the files are stored under its ID. Making
			// it current also ties the next turn to it.
			Guid conversationID = await _parts.Coordinator.EnsureConversation(Owner, token).ConfigureAwait(false);
			string conversationIDText = conversationID.ToString();
			CurrentConversationID = conversationIDText;

			IReadOnlyList<SavedAttachment> saved = await _parts.AttachmentStore.Save(new SaveChatAttachmentsRequest(Owner, conversationIDText, request.Drafts), token).ConfigureAwait(false);
			List<string> paths = saved.Select(attachment => attachment.WorkingDirectoryRelativePath).ToList();

			lock (_attachmentLock)
				_attachmentPaths.AddRange(paths);

			return paths;
		}

		// Each item and device has its own chat, never shared, so the next turn is the
		// one the user is typing now and the words come due with it.
		protected override IReadOnlyList<string> AttachedFilesForNextTurn()
		{
			List<string> attached;

			lock (_attachmentLock)
			{
				// The list is swapped, not copied, under the lock. Files stored during this call
				// go into the fresh list for the following turn, and none is sent twice.
				attached = _attachmentPaths;
				_attachmentPaths = [];
			}

			// SelectedMediaPaths is not cleared here, so picked files are attached again on every
			// turn until the caller changes the property.
			return attached.Concat(SelectedMediaPaths.Where(path => !string.IsNullOrWhiteSpace(path))).ToList();
		}

		protected override string CancelledReply(string partialReply)
			=> partialReply.Length == 0 ? "*" + StoppedNoteText + "*" : partialReply + TextSeparator + "*" + StoppedNoteText + "*";

		protected override void Dispose(bool disposing)
		{
			// Cancelling first completes a follower's arrivals channel, so a FollowRunningTurn
			// waiting for the next event wakes and returns. The idle handler is unhooked after
			// that.
			_disposal.Cancel();
			StopListeningWhileIdle();
		}

		public event Action RunningTurnAvailable;

		/// <inheritdoc/>
		public async Task Open(CancellationToken token = default)
		{
			lock (_idleLock)
			{
				_isOpened = true;
			}

			// Asked before any wait, so an answer that changed while the screen was
			// closed cannot land between this check and following the turn below.
			bool wasRunning = _parts.Coordinator.IsRunning(Owner);

			// Null means the owner has no current session, and the screen is cleared.
			AgentSession current = await _parts.Sessions.Current(Owner, token).ConfigureAwait(false);

			if (current is null)
			{
				ClearHistory();
			}
			else
			{
				string conversationID = current.ID.ToString();
				List<ChatMessage> messages = await DisplayMessagesOf(current.ID, token).ConfigureAwait(false);

				SetConversation(conversationID, messages);

				// A turn that was running when the screen opened is followed from here.
				if (wasRunning && !IsStreaming)
					_resumedTurn = StartTurn(FollowRunningTurn, CancellationToken.None);
			}

			// Only now that whatever the agent is saying has been shown may a new reply
			// write to the chat, and never while this one is still being written.
			if (!IsStreaming)
				ListenWhileIdle();
		}

		/// <summary>
		/// Listens for a reply the agent starts while the screen is idle, so it can be
		/// shown as it happens.
		///
		/// One follower at a time, whatever the arrivals: showing the reply
		/// re-reads the conversation, so several in flight would each show the
		/// same answer.
		/// </summary>
		private void ListenWhileIdle()
		{
			lock (_idleLock)
			{
				// Returns when the screen has not opened or when disposed. It also returns when
				// already subscribed; a second subscription would make one event start two
				// pick-ups.
				if (!_isOpened || _isListeningWhileIdle || IsDisposed)
					return;

				// Subscribing and setting the flag share the lock with StopListeningWhileIdle, so
				// the two cannot interleave and leave the handler attached while the flag says it
				// is not.
				_parts.Coordinator.EventReceived += OnEventWhileIdle;
				_isListeningWhileIdle = true;
			}
		}

		private void StopListeningWhileIdle()
		{
			lock (_idleLock)
			{
				if (!_isListeningWhileIdle)
					return;

				_parts.Coordinator.EventReceived -= OnEventWhileIdle;
				_isListeningWhileIdle = false;
			}
		}

		private void OnEventWhileIdle(AgentOwnerKey owner, AgentEvent agentEvent)
		{
			// An event that ends a turn is not picked up here: there is nothing left
			// to follow.
			if (owner != Owner || agentEvent.IsTerminal || IsDisposed || IsStreaming)
				return;

			// Only the caller that flips the flag from 0 to 1 starts a pick-up. The finally in
			// PickUpStartedTurn sets it back to 0, so a later turn can be picked up even after a
			// failure or early return.
			if (Interlocked.Exchange(ref _isPickingUp, 1) == 1)
				return;

			// Not awaited. PickUpStartedTurn catches and logs its own failures.
			_ = PickUpStartedTurn();
		}

		private async Task PickUpStartedTurn()
		{
			try
			{
				AgentRunSnapshot snapshot = _parts.Coordinator.Snapshot(Owner);

				if (snapshot is null || !snapshot.IsRunning)
					return;

				List<ChatMessage> messages = await DisplayMessagesOf(snapshot.SessionID, CancellationToken.None).ConfigureAwait(false);

				// The screen may have started a turn of its own while the messages were read.
				if (IsStreaming || IsDisposed)
					return;

				SetConversation(snapshot.SessionID.ToString(), messages);
				// TakeRunningTurn swaps this field from another thread. The reader must be stored
				// before RunningTurnAvailable fires, so a handler that takes it at once finds it.
				Volatile.Write(ref _resumedTurn, StartTurn(FollowRunningTurn, CancellationToken.None));
				// Raised only after the screen holds the conversation and the follower is running.
				RunningTurnAvailable?.Invoke();
			}
			catch (Exception exception)
			{
				ErrorLogger.AddToErrorLog(exception, $"The reply started on {Owner} could not be shown.", TELTATRO.Common.Logging.LogMetaData.None);
			}
			finally
			{
				Volatile.Write(ref _isPickingUp, 0);
			}
		}

		/// <summary>
		/// Hands the followed turn's reader out at most once and clears it. Null when no turn was
		/// picked up or it was already taken.
		/// </summary>
		public ChannelReader<ChatStreamEvent> TakeRunningTurn()
			=> Interlocked.Exchange(ref _resumedTurn, null);

		protected override async Task StreamTurn(ChatTurnInput input, ChannelWriter<ChatStreamEvent> writer, StringBuilder responseText, CancellationToken ct)
		{
			ObjectDisposedException.ThrowIf(IsDisposed, this);

			// A chat with no conversation yet starts a new one; every later turn
			// continues the current session.
			if (TurnConversationID is null)
				await _parts.Coordinator.NewChat(Owner).ConfigureAwait(false);

			Action<string> setStatus = CaptureTurnStatus();
			// Set from the coordinator's event callback and read only after Send has returned. The
			// end event is never forwarded as a stream event; it decides below how the turn
			// closes.
			AgentEvent terminal = null;

			void WriteWhileStreaming(AgentOwnerKey owner, AgentEvent agentEvent)
			{
				if (owner != Owner)
					return;

				if (agentEvent.IsTerminal)
					terminal = agentEvent;
				else
					WriteToStream(agentEvent, responseText, writer, setStatus);
			}

			// Idle listening is off while this turn runs, so its own events are not taken for a
			// turn the agent started on its own. The finally switches it back on whether Send
			// returns or throws.
			StopListeningWhileIdle();
			_parts.Coordinator.EventReceived += WriteWhileStreaming;

			try
			{
				await _parts.Coordinator
					.Send(Owner, PromptWithFiles(input.UserMessage, input.AttachedFiles ?? Array.Empty<string>()), ct)
					.ConfigureAwait(false);
			}
			finally
			{
				_parts.Coordinator.EventReceived -= WriteWhileStreaming;
				ListenWhileIdle();
			}

			// The reply belongs to whichever session is current once the turn is sent.
			AgentSession current = await _parts.Sessions.Current(Owner).ConfigureAwait(false);

			if (current != null)
				FollowTurnConversation(current.ID.ToString());

			if (terminal?.Kind == AgentEventKind.stopped)
				ThrowStopped(ct);

			if (terminal?.Kind == AgentEventKind.failed)
			{
				// What the turn itself ended with, as a note rather than a driver
				// error: the reply is gone, the chat is not, and sending again is
				// the remedy — or, when the system was unavailable, waiting.
				await writer.WriteAsync(new ChatStreamEvent
				{
					Type = ChatStreamEventType.Note,
					ErrorMessage = FailureText(terminal),
					IsRetryable = terminal.IsRetryable
				}, CancellationToken.None).ConfigureAwait(false);

				// What the agent said before failing is kept with the turn.
				if (responseText.Length > 0)
					AddTurnMessage(new ChatMessage { Role = "assistant", Content = responseText.ToString() });

				// A failed turn closes with the note instead of Done. A partial reply is kept only
				// when some text arrived. An empty failed reply adds no assistant message.
				return;
			}

			// Any turn that did not stop or fail is stored, including one whose end event was
			// never seen, even when the reply text is empty.
			AddTurnMessage(new ChatMessage { Role = "assistant", Content = responseText.ToString() });
			await writer.WriteAsync(new ChatStreamEvent { Type = ChatStreamEventType.Done }, CancellationToken.None).ConfigureAwait(false);
		}

		/// <summary>
		/// Follows a turn already under way: what happened before this look is read
		/// from the coordinator's own log, and events that arrive meanwhile are never
		/// shown twice. Cancelling stops the agent.
		/// </summary>
		private async Task FollowRunningTurn(ChannelWriter<ChatStreamEvent> writer, StringBuilder responseText, CancellationToken ct)
		{
			Action<string> setStatus = CaptureTurnStatus();
			Channel<AgentEvent> arrivals = Channel.CreateUnbounded<AgentEvent>();

			StopListeningWhileIdle();

			void AddArrival(AgentOwnerKey owner, AgentEvent agentEvent)
			{
				if (owner == Owner)
					arrivals.Writer.TryWrite(agentEvent);
			}

			// Subscribed before the scan, so a line that arrives while the scan runs is
			// read in the order it arrived; a line that arrives twice is shown once.
			_parts.Coordinator.EventReceived += AddArrival;
			using CancellationTokenRegistration cancellation = ct.Register(() => _parts.Coordinator.Cancel(Owner));
			using CancellationTokenRegistration exitClosesArrivals = _disposal.Token.Register(() => arrivals.Writer.TryComplete());

			try
			{
				AgentRunSnapshot snapshot = _parts.Coordinator.Snapshot(Owner);
				AgentEvent terminal = null;

				// Events from the log are matched by reference, not by value. An arrival that is
				// the very object already replayed from the snapshot is skipped. A distinct event
				// with equal contents is still shown.
				HashSet<AgentEvent> alreadyShown = new(snapshot?.Events ?? Array.Empty<AgentEvent>(), ReferenceEqualityComparer.Instance);

				foreach (AgentEvent agentEvent in snapshot?.Events ?? Array.Empty<AgentEvent>())
				{
					if (agentEvent.IsTerminal)
						terminal = agentEvent;
					else
						WriteToStream(agentEvent, responseText, writer, setStatus);
				}

				// A turn that is no longer running but left no end in the log is taken
				// as ended.
				if (snapshot?.IsRunning != true && terminal is null)
					terminal = new AgentEvent(AgentEventKind.ended, DateTimeOffset.UtcNow);

				// Arrivals are read in order until the turn ends; those already seen in
				// the log are skipped.
				while (terminal is null && await arrivals.Reader.WaitToReadAsync().ConfigureAwait(false))
				{
					// The inner loop stops at the first end event. Arrivals queued after it are
					// left unread, and the channel is dropped with the method.
					while (terminal is null && arrivals.Reader.TryRead(out AgentEvent agentEvent))
					{
						if (alreadyShown.Contains(agentEvent))
							continue;

						if (agentEvent.IsTerminal)
							terminal = agentEvent;
						else
							WriteToStream(agentEvent, responseText, writer, setStatus);
					}
				}

				// No end was seen, which happens only when disposal completed the arrivals
				// channel. Nothing more is written, and the stream closes without Done or Note.
				if (terminal is null)
					return;

				if (terminal.Kind == AgentEventKind.stopped)
					ThrowStopped(ct);

				// The conversation is left as it now stands whatever the screen holds:
				// a reply finished while it was away is in the conversation even when
				// a reply still being written is what the screen gets to show.
				await ShowStoredConversation(dropFailureLine: terminal.Kind == AgentEventKind.failed && !terminal.IsRetryable).ConfigureAwait(false);

				// A failed turn ends with a note carrying its retry flag instead of Done. The
				// stored failure line was already dropped only for a failure that is not
				// retryable.
				if (terminal.Kind != AgentEventKind.failed)
				{
					// Not tied to ct, so a cancellation arriving at this point does not keep the
					// closing event from being written.
					await writer.WriteAsync(new ChatStreamEvent { Type = ChatStreamEventType.Done }, CancellationToken.None).ConfigureAwait(false);
				}
				else
				{
					await writer.WriteAsync(new ChatStreamEvent
					{
						Type = ChatStreamEventType.Note,
						ErrorMessage = FailureText(terminal),
						IsRetryable = terminal.IsRetryable
					}, CancellationToken.None).ConfigureAwait(false);
				}
			}
			finally
			{
				_parts.Coordinator.EventReceived -= AddArrival;
				ListenWhileIdle();
			}
		}

		public override async Task<List<ConversationInfo>> ListConversations(CancellationToken ct = default)
		{
			IReadOnlyList<AgentSessionSummary> own = await _parts.Sessions.ForOwner(Owner, ct).ConfigureAwait(false);
			List<AgentSessionSummary> sessions = own.ToList();

			foreach (AgentOwnerKey related in await RelatedOwnersNow(ct).ConfigureAwait(false))
			{
				// Sessions of related owners are remembered, so IsViewingRelatedConversation and
				// IsConfigured block writing while one of them is shown.
				IReadOnlyList<AgentSessionSummary> elsewhere = await _parts.Sessions.ForOwner(related, ct).ConfigureAwait(false);

				foreach (AgentSessionSummary session in elsewhere)
					_relatedSessionIDs[session.ID] = 0;

				sessions.AddRange(elsewhere);
			}

			// Latest activity first; sessions with the same activity time are ordered by higher
			// Number first.
			return sessions
				.OrderByDescending(session => session.DateLastActivity)
				.ThenByDescending(session => session.Number)
				.Select(session => new ConversationInfo
				{
					ID = session.ID.ToString(),
					// The chosen name beats the topic the agent gave the session: it is the
					// thing the user wrote.
					Title = ChosenName(session.UserTitle) ?? (string.IsNullOrWhiteSpace(session.Title) ? "New Chat" : session.Title),
					UserTitle = ChosenName(session.UserTitle),
					CreatedAt = session.DateCreated.LocalDateTime,
					UpdatedAt = session.DateLastActivity.LocalDateTime
				})
				.ToList();
		}

		/// <summary>The session store's title commands, when it has them.</summary>
		private IAgentSessionTitleCommands TitleCommands
			=> _parts.SessionCommands as IAgentSessionTitleCommands;

		public bool CanRenameConversations => TitleCommands is not null;

		public async Task<string> UserTitleOf(string conversationID, CancellationToken ct = default)
			=> ChosenName((await _parts.Sessions.ByID(ParseSessionID(conversationID), ct).ConfigureAwait(false))?.UserTitle);

		public async Task RenameConversation(string conversationID, string name, CancellationToken ct = default)
		{
			if (string.IsNullOrWhiteSpace(name))
				throw new ArgumentException(BlankNameText, nameof(name));

			// The name is stored trimmed. RestoreAutomaticTitle passes null instead, so
			// ListConversations falls back to the agent's topic or "New Chat".
			await StoreUserTitle(conversationID, name.Trim(), ct).ConfigureAwait(false);
		}

		public Task RestoreAutomaticTitle(string conversationID, CancellationToken ct = default)
			=> StoreUserTitle(conversationID, null, ct);

		private async Task StoreUserTitle(string conversationID, string userTitle, CancellationToken ct)
		{
			// Throws NotSupportedException when the session store has no title commands;
			// CanRenameConversations reports the same condition.
			IAgentSessionTitleCommands titles = TitleCommands ?? throw new NotSupportedException(NamesNotKeptText);

			await titles.SetUserTitle(ParseSessionID(conversationID), userTitle, ct).ConfigureAwait(false);
		}

		private static string ChosenName(string userTitle)
			=> string.IsNullOrWhiteSpace(userTitle) ? null : userTitle;

		/// <summary>
		/// Null RelatedOwners means none. This chat's own owner and repeats are removed, so no
		/// session is listed twice.
		/// </summary>
		private async Task<IReadOnlyList<AgentOwnerKey>> RelatedOwnersNow(CancellationToken ct)
			=> RelatedOwners is null
				? Array.Empty<AgentOwnerKey>()
				: (await RelatedOwners(ct).ConfigureAwait(false)).Where(owner => owner != Owner).Distinct().ToList();

		/// <summary>
		/// Makes the shown screen empty, so the next turn starts a brand-new native
		/// session through the coordinator.
		/// </summary>
		public override async Task<string> CreateConversation(CancellationToken ct = default)
		{
			// The running reply is stopped before the coordinator is told to begin a new chat.
			await StopForNewChat(ct).ConfigureAwait(false);

			await _parts.Coordinator.NewChat(Owner).ConfigureAwait(false);

			return string.Empty;
		}

		public override async Task<List<ChatMessage>> LoadConversation(string conversationID, CancellationToken ct = default)
		{
			Guid sessionID = ParseSessionID(conversationID);
			AgentSession session = await _parts.Sessions.ByID(sessionID, ct).ConfigureAwait(false)
				?? throw new InvalidOperationException("That conversation no longer exists.");

			// Another chat's conversation is shown here, but never made the current
			// session.
			if (session.Owner != Owner)
			{
				IReadOnlyList<AgentOwnerKey> related = await RelatedOwnersNow(ct).ConfigureAwait(false);

				// An owner that is not related gets the same message as a missing session, so the
				// two cases look alike to the screen.
				if (!related.Contains(session.Owner))
					throw new InvalidOperationException("That conversation no longer exists.");

				// Recorded here as well, since a session may be loaded before ListConversations
				// has seen its owner.
				_relatedSessionIDs[sessionID] = 0;

				return await DisplayMessagesOf(sessionID, ct).ConfigureAwait(false);
			}

			// A conversation the agent is answering must not be switched away from
			// before its answer lands in it: marking another the current session
			// would let the running turn's answer be written into the wrong one.
			if (!_parts.Coordinator.IsRunning(Owner))
				await _parts.SessionCommands.MakeCurrent(sessionID, ct).ConfigureAwait(false);

			return await DisplayMessagesOf(sessionID, ct).ConfigureAwait(false);
		}

		/// <summary>
		/// The agent's command line takes a single model for the session, so the only
		/// choice offered is the one already configured.
		/// </summary>
		public override Task<List<ModelInfo>> LoadModels(CancellationToken ct = default)
		{
			// Blank model settings give an empty list rather than an entry with no name.
			string model = _parts.Settings.Current.Model;

			return Task.FromResult(string.IsNullOrWhiteSpace(model)
				? new List<ModelInfo>()
				: [new ModelInfo { ID = model, Name = model }]);
		}

		public override Task<string> GetDefaultModel(CancellationToken ct = default)
		{
			string model = _parts.Settings.Current.Model;

			return Task.FromResult(string.IsNullOrWhiteSpace(model) ? null : model);
		}

		// Skills live with the device the agent runs on; none are listed from here.
		public override Task<List<SkillInfo>> LoadSkills(CancellationToken ct = default)
			=> Task.FromResult(new List<SkillInfo>());

		public override Task<List<VoiceInfo>> LoadVoices(string codesCsv, CancellationToken ct = default)
			=> Task.FromResult(new List<VoiceInfo>());

		protected override async Task DeleteStoredConversation(string conversationID, CancellationToken ct)
		{
			Guid sessionID = ParseSessionID(conversationID);
			// Read before the deletion, since nothing is known about the session afterwards.
			AgentSession doomed = await _parts.Sessions.ByID(sessionID, ct).ConfigureAwait(false);
			// Attachments are filed by owner, so a related session's files are found under its own
			// owner. An unknown session falls back to this chat's owner.
			AgentOwnerKey owner = doomed?.Owner ?? Owner;

			// Only this owner's running turn is checked. It is cancelled before deletion when it
			// is answering in the session being deleted.
			AgentRunSnapshot snapshot = _parts.Coordinator.Snapshot(Owner);

			if (snapshot is not null && snapshot.IsRunning && snapshot.SessionID == sessionID)
				_parts.Coordinator.Cancel(Owner);

			await _parts.SessionCommands.Delete(sessionID, ct).ConfigureAwait(false);
			// Runs after the session is deleted; a failure here is only logged, but cancellation
			// still propagates.
			await DeleteAttachmentFolder(owner, sessionID.ToString(), ct).ConfigureAwait(false);
		}

		/// <summary>
		/// Removes a deleted conversation's attached files; a failure is only logged,
		/// since the conversation itself is already gone.
		/// </summary>
		private async Task DeleteAttachmentFolder(AgentOwnerKey owner, string conversationID, CancellationToken ct)
		{
			try
			{
				// Cancellation is not caught, so it still reaches the caller.
				await _parts.AttachmentStore.Delete(owner, conversationID, ct).ConfigureAwait(false);
			}
			catch (Exception exception) when (exception is not OperationCanceledException)
			{
				ErrorLogger.AddToErrorLog(exception, $"The attached files of conversation {conversationID} could not be removed.", TELTATRO.Common.Logging.LogMetaData.None);
			}
		}

		private void ThrowStopped(CancellationToken ct)
		{
			StopTurn();

			// StopTurn runs before the throw, and the exception carries ct so callers can tell
			// which token it belongs to.
			throw new OperationCanceledException(ct);
		}

		private static string FailureText(AgentEvent failed)
			=> string.IsNullOrWhiteSpace(failed.Text) ? UnexplainedFailureText : failed.Text;

		/// <summary>
		/// Maps one driver event onto the chat's own events. The reply's own text is
		/// accumulated and added once per turn: each piece written to the wire is the
		/// reply's own words and nothing else, so a turn shown as it happened ends up
		/// holding the same text it would have been handed as a single block. A
		/// separator is written, once, between two pieces of the reply's text.
		/// </summary>
		private void WriteToStream(AgentEvent agentEvent, StringBuilder responseText, ChannelWriter<ChatStreamEvent> writer, Action<string> setStatus)
		{
			switch (agentEvent.Kind)
			{
				case AgentEventKind.message:
					// Empty text adds nothing, so no separator is written where there is nothing
					// to join.
					if (!string.IsNullOrEmpty(agentEvent.Text))
					{
						// The separator goes only before the second and later pieces. For example,
						// "A" then "B" puts "A" and "\n\nB" on the wire, and both produce
						// "A\n\nB".
						string piece = responseText.Length == 0 ? agentEvent.Text : TextSeparator + agentEvent.Text;
						responseText.Append(piece);

						writer.TryWrite(new ChatStreamEvent
						{
							Type = ChatStreamEventType.Text,
							Content = piece
						});
					}

					break;

				case AgentEventKind.toolStarted:
					// The status line says what the agent is doing now.
					_toolName = agentEvent.ToolName;
					_toolInput = agentEvent.ToolInput;

					setStatus(_parts.ToolWording.Describe(agentEvent.ToolName, agentEvent.ToolInput));

					writer.TryWrite(new ChatStreamEvent
					{
						Type = ChatStreamEventType.ToolUse,
						ToolName = agentEvent.ToolName,
						Label = agentEvent.ToolName
					});
					break;

				case AgentEventKind.toolFinished:
				{
					// The tool is done, so the status goes back to the plain replying text.
					setStatus(RepliesStatus);

					bool success = !agentEvent.IsToolError;

					string errorNote = success
						? null
						: _parts.ToolWording.Failed(_toolName ?? agentEvent.ToolName, _toolInput, agentEvent.Text ?? "");

					writer.TryWrite(new ChatStreamEvent
					{
						Type = ChatStreamEventType.ToolResult,
						ToolName = agentEvent.ToolName,
						Label = agentEvent.ToolName,
						Success = success,
						ErrorMessage = errorNote
					});
					break;
				}
			}
		}

		/// <summary>
		/// Replaces what the screen shows with the conversation as it stands in the
		/// store, dropping a trailing failure line when asked. The screen is only
		/// changed while this turn is the one on it.
		/// </summary>
		private async Task ShowStoredConversation(bool dropFailureLine)
		{
			AgentSession current = await _parts.Sessions.Current(Owner).ConfigureAwait(false);

			if (current is null)
				return;

			// Following the store from here on, so the next turn's answer is stored in
			// the conversation it was asked in rather than in one that happens to be
			// current by then.
			FollowTurnConversation(current.ID.ToString());

			List<ChatMessage> messages = await DisplayMessagesOf(current.ID, CancellationToken.None).ConfigureAwait(false);

			// Only a last message in the stored failure role is dropped; earlier ones stay.
			if (dropFailureLine && messages.Count > 0 && messages[messages.Count - 1].Role == StoredFailureRole)
				messages.RemoveAt(messages.Count - 1);

			// The stored conversation is still followed above even when another turn now owns the
			// screen.
			if (IsTurnOnScreen)
				ReplaceDisplayMessages(messages);
		}

		/// <summary>
		/// Tool results are never shown; only user, system and assistant lines reach the screen.
		/// </summary>
		private async Task<List<ChatMessage>> DisplayMessagesOf(Guid sessionID, CancellationToken token)
			=> (await _parts.Sessions.Messages(sessionID, token).ConfigureAwait(false))
				.Where(message => message.Role != AgentMessageRole.toolResult)
				.Select(message => new ChatMessage
				{
					Role = RoleName(message.Role),
					Content = message.Text,

					// Who started the turn, when the store knows.
					From = message.From is { } from
						? new ChatMessageFrom(from.Speaker, from.Link)
						: null
				})
				.ToList();

		/// <summary>A reply that was left unanswered, kept so that coming back shows it.</summary>
		private const string StoredFailureRole = "system";

		private static string RoleName(AgentMessageRole role)
			=> role switch
			{
				AgentMessageRole.user => "user",
				AgentMessageRole.system => StoredFailureRole,
				_ => "assistant"
			};

		private static Guid ParseSessionID(string conversationID)
		{
			// Any text that is not a GUID is rejected before the store is asked.
			if (!Guid.TryParse(conversationID, out Guid sessionID))
				throw new ArgumentException("That is not a conversation of this chat.", nameof(conversationID));

			return sessionID;
		}
	}
}
