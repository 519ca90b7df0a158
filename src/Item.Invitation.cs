/*
 * Tracks an invitation, keyed by its token, through a small state machine: accept it, then connect
 * as the invitee. Every step goes through TransitionAsync. That method checks the allowed starting
 * states and records the failure state while the step runs. It clears or records Failure, and
 * saves the item when it was read from storage and its state changed. BeginAcceptAsync and
 * AcceptAsync must both finish before a commit, because a commit drops RemoteUser and turns
 * Accepting into FailedToAccept.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Valsadex
{
	public class Invitation : Item
	{
		[Serializer.Exclude]
		public string Token;

		/// <summary>
		/// The token is both the identity and the only key OpenAsync uses to look the item up.
		/// </summary>
		public override string Identity => Token;

		protected internal override void IdentityDeserialize(string identity)
		{
			this.Token = identity;
		}

		private States s = States.Opened;
		public States State
		{
			get => this.s;
			private set => this.s = value;
		}

		/// <summary>
		/// While this is true, TransitionAsync refuses every transition, whatever the state.
		/// </summary>
		bool p;
		public bool Parked
		{
			get => this.p;
			set => this.p = value;
		}

		/// <summary>
		/// Returns the existing invitation in the security store, or adds a new one for the token.
		/// </summary>
		public static async Task<Invitation> OpenAsync(Transaction tx, string token)
		{
			var i = await tx.Security.FindAsync<Invitation>(token).NoSync();
			i ??= await tx.Security.AddAsync(new Invitation { Token = token }).NoSync();
			return i;
		}

		private Task TransitionAsync(States[] validStates, States to, Func<Task> transition, States failure)
			=> TransitionAsync(validStates, to, async () => { await transition().NoSync(); return Task.FromResult(0); }, failure);
		/// <summary>
		/// The state is set to the failure state before the step runs. So if the step throws, the
		/// item is left in that failure state. After success, it moves to the target state and
		/// Failure is cleared.
		/// </summary>
		private async Task<T> TransitionAsync<T>(States[] validStates, States to, Func<Task<T>> transition, States failure)
		{
			// The error message uses a stack frame's method name with "Async" removed.
			if (this.Parked || !validStates.Contains(this.State))
				throw new InvalidOperationException($"Cannot {new System.Diagnostics.StackFrame(1).GetMethod().Name.Replace("Async", string.Empty)} when {(this.Parked ? "Parked" : this.State.ToString())}.");

			var originalFailure = this.Failure;
			var originalState = this.State;
			Exception exception = null;
			var result = default(T);

			try
			{
				try
				{
					this.State = failure;
					result = await transition().NoSync();
					this.State = to;
					this.Failure = null;
				}
				catch (Exception exc)
				{
					// Stored as "TypeName: message". The exception is kept so it can be rethrown
					// after the state is saved.
					this.Failure = exc.GetType().Name + ": " + exc.Message;
					result = default;
					exception = exc;
				}
			}
			catch (Exception exc)
			{
				exception = exc;
			}
			// Saving happens before any rethrow, so a failed step still leaves its failure state
			// in storage.
			if (this.IsAsRead && (originalState != this.State || originalFailure != this.Failure))
				await this.UpdateAsync().NoSync();

			// Rethrowing through ExceptionDispatchInfo keeps the exception's original stack trace.
			if (exception != null)
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
			return result;
		}

		[Serializer.Exclude]
		public User RemoteUser { get; private set; }
		string i;
		public string Inviter
		{
			get => this.i;
			private set => this.i = value;
		}

		string c;
		public string Caption
		{
			get => this.c;
			private set => this.c = value;
		}

		string f;
		public string Failure
		{
			get => this.f;
			private set => this.f = value;
		}

		public Task BeginAcceptAsync()
		{
			return TransitionAsync(
				new[] { States.Opened, States.Accepting, States.FailedToAccept },
				States.Accepting,
				async () =>
				{
					// The item is saved straight after RemoteUser is obtained, before the inviter
					// details are filled in.
					this.RemoteUser = await this.Transaction.Connection.BeginAcceptInvitationAsync(Token).NoSync();
					if (IsAsRead)
						await this.UpdateAsync().NoSync();

					// Example: name "Ann" and account "x1" give "Ann (x1)". An empty name gives
					// "(x1)", because Trim removes the leading space.
					var (account, name) = this.RemoteUser.Transaction.Connection.Authorizee;
					this.Inviter = (name + " " + "(" + account + ")").Trim();
					this.Caption = this.RemoteUser.Transaction.Metadata.Caption;
					await this.RemoteUser.FindInviteeAsync().NoSync();
				},
				States.FailedToAccept
			);
		}

		protected internal override Task OnPrepareCommitAsync(Operations operation)
		{
			// We lose it in on-disk storage.
			this.RemoteUser = null;
			// The field is written directly, since an accept still in progress cannot survive the
			// loss of RemoteUser.
			if (this.State == States.Accepting)
			{
				this.Failure = "Committing before the invitation to " + this.Caption + " was accepted.";
				this.s = States.FailedToAccept;
			}
			return Task.CompletedTask;
		}

		public Task AcceptAsync()
		{
			return TransitionAsync(
				new States[] { States.Accepting },
				States.Accepted,
				async () =>
				{
					// Commits the remote user's transaction only when the user is unsaved and that
					// transaction has changes.
					if (!this.RemoteUser.IsSaved && this.RemoteUser.Transaction.IsDirty)
						await this.RemoteUser.Transaction.CommitAsync().NoSync();
				},
				Invitation.States.FailedToAccept
			);
		}

		/// <summary>
		/// Allowed again after a connect or a failed connect, and returns the connection that was
		/// opened.
		/// </summary>
		public Task<Connection> ConnectAsync()
		{
			return TransitionAsync(
				new States[] { States.Accepted, States.Connected, States.FailedToConnect },
				States.Connected,
				() => this.Transaction.Connection.ConnectAsInviteeAsync(Token),
				States.FailedToConnect
			);
		}

		public enum States
		{
			Opened,
			Accepting,
			Accepted,
			FailedToAccept,
			Connected,
			FailedToConnect,
		}
	}
}
