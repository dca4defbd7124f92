/*
 * Keeps one WebSocket to ServerAddress open on demand and exchanges JSON envelopes of action and
 * serialized data over it. A send while no socket is open is queued in PendingMessages and starts
 * Connect. The socket is opened by OnAuthenticated, directly on first use or once HermesClient
 * raises Authenticated, and OnConnectionOpened replays the queue. A close or error disposes the
 * socket, and OnConnectionDispose resets state and schedules a delayed Reconnect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using ValtaNor.Core;
using Websockets;

namespace Hermes.Forms
{
	[SuppressMessage("Usage", "RECS0165:Asynchronous methods should return a Task instead of void", Justification = "<Pending>")]
	public class HermesWSClient
	{
		private static readonly string Tag = Log.CreateLogTag(typeof(HermesWSClient));

		public delegate void ErrorHandler();
		public delegate void GetArticlesSuccessHandler(HermesArticle[] articles);

		public event GetArticlesSuccessHandler GetArticlesSuccess;
		public event ErrorHandler Error;

		HermesClient HermesClient;

		private readonly string ServerAddress;
		IWebSocketConnection Connection;
		bool Connecting;
		bool FirstConnection;
		/// <summary>
		/// Attempts since the last successful open, reset in OnConnectionOpened; RetryDelay grows
		/// the wait with it.
		/// </summary>
		int Attempts;
		Task Authenticating;
		readonly List<Action> PendingMessages = new List<Action>();

		public const string ErrorAction = "error";
		public const string GetArticlesAction = "getArticles";
		public const string RegisterArticleViewAction = "articleView";

		public HermesWSClient(string serverAddress)
		{
			ServerAddress = serverAddress;
			FirstConnection = true;
		}

		/// <summary>
		/// Moves the Authenticated subscription off any previous client, so events from a replaced
		/// client no longer open sockets.
		/// </summary>
		public void SetHermesClient(HermesClient hermesClient)
		{
			if (HermesClient != null)
				HermesClient.Authenticated -= OnAuthenticated;

			HermesClient = hermesClient;
			HermesClient.Authenticated += OnAuthenticated;
		}

		/// <summary>
		/// The event's arguments are ignored; Settings.AuthToken goes in the URL query instead.
		/// Nothing happens unless Connecting is set, so an Authenticated event with no connect
		/// under way opens no socket.
		/// </summary>
		void OnAuthenticated(string provider, string externalToken, string authToken)
		{
			if (Connecting)
			{
				Connection = WebSocketFactory.Create();
				AddHandlers();
				Connection.Open(string.Format("{0}?authToken={1}", ServerAddress, Settings.AuthToken));
			}
		}

		bool IsConnectionClosed()
		{
			return Connection == null || !Connection.IsOpen;
		}

		/// <summary>
		/// Connecting guards against starting a second attempt while a socket or an authentication
		/// is on its way; an authentication that ended without raising Authenticated lets the next
		/// connect go ahead. The first connect reuses the stored token; later connects
		/// re-authenticate first and open the socket from the Authenticated event.
		/// </summary>
		private void Connect()
		{
			if (Connecting && (Connection != null || Authenticating?.IsCompleted == false))
				return;

			Connecting = true;
			Attempts++;

			if (FirstConnection)
			{
				Log.Debug(Tag, "Connect for the first time");

				FirstConnection = false;
				OnAuthenticated(null, null, null);
			}
			else if (HermesClient != null)
			{
				Log.Debug(Tag, "Connect");

				Authenticating = HermesClient
					.Authenticate(new HermesAuthenticateRequest
					{
						externalToken = Settings.ExternalToken,
						provider = Settings.ExternalTokenProvider
					});
				Authenticating.Forget();
			}
			else
			{
				Log.Error(Tag, "Failed to connect because HermesClient is null");
				Connecting = false;
			}
		}

		async Task Reconnect()
		{
			Log.Debug(Tag, "Reconnect");
			// Example: after the second failed attempt Attempts is 2, so the wait is twice the
			// per-attempt delay, unless that exceeds the cap.
			await Task.Delay(RetryDelay(Attempts));
			Connect();
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		public void Disconnect()
		{
			if (Connection == null)
			{
				return;
			}

			Log.Debug(Tag, "Disconnect");
			// The handlers go first, so the close doesn't reach OnConnectionDispose's reconnect;
			// the next message connects again.
			RemoveHandlers();
			Connection.Close();
			Connection = null;
			Connecting = false;
		}

		private void AddHandlers()
		{
			if (Connection == null)
				return;

			Connection.OnOpened += OnConnectionOpened;
			Connection.OnClosed += OnConnectionClosed;
			Connection.OnError += OnConnectionError;
			Connection.OnMessage += OnConnectionMessage;
			Connection.OnDispose += OnConnectionDispose;
		}

		private void RemoveHandlers()
		{
			if (Connection == null)
				return;

			Connection.OnOpened -= OnConnectionOpened;
			Connection.OnClosed -= OnConnectionClosed;
			Connection.OnError -= OnConnectionError;
			Connection.OnMessage -= OnConnectionMessage;
			Connection.OnDispose -= OnConnectionDispose;
		}

		private void OnConnectionOpened()
		{
			Log.Debug(Tag, "OnConnectionOpened");

			Connecting = false;
			Attempts = 0;

			// The queue is copied and cleared first because a replayed send that finds the socket
			// closed again appends to PendingMessages, which would otherwise change during the
			// loop.
			var pending = PendingMessages.ToArray();
			PendingMessages.Clear();
			foreach (var message in pending)
			{
				message();
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		private void OnConnectionClosed()
		{
			Log.Debug(Tag, "OnConnectionClosed");
			// The reset and the reconnect are left to OnConnectionDispose, which is attached to
			// OnDispose.
			Connection?.Dispose();
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		private void OnConnectionError(string error)
		{
			Log.Warn(Tag, string.Format("OnConnectionError with error={0}", error));
			Connection?.Dispose();
		}

		/// <summary>
		/// Unhooks the old socket's events, then clears Connection and Connecting so the guard in
		/// Connect lets the delayed reconnect through.
		/// </summary>
		private void OnConnectionDispose(IWebSocketConnection obj)
		{
			RemoveHandlers();

			Connecting = false;
			Connection = null;

			Reconnect().Forget();
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		private void OnConnectionMessage(string rawMessage)
		{
			Log.Debug(Tag, string.Format("OnConnectionMessage with rawMessage={0}", rawMessage));

			try
			{
				// data is JSON nested as a string, hence the second deserialize; a malformed or
				// null message ends in the catch and is only logged.
				var wsMessage = JsonConvert.DeserializeObject<HermesWSMessage>(rawMessage);

				switch (wsMessage.action)
				{
					case GetArticlesAction:
						GetArticlesSuccess?.Invoke(JsonConvert.DeserializeObject<HermesArticle[]>(wsMessage.data));
						break;
					case ErrorAction:
						Error?.Invoke();
						break;
					default:
						Log.Error(Tag, string.Format("Unknown action with wsMessage={0}", wsMessage));
						break;
				}
			}
			catch (Exception e)
			{
				Log.Error(Tag, string.Format("Failed to deserialize rawMessage={0} with exception={1}", rawMessage, e));
			}
		}

		public void GetArticles(int count = 10)
		{
			// The call is queued with its arguments and replayed once the socket opens; repeated
			// calls here rely on the guard in Connect to avoid parallel attempts.
			if (IsConnectionClosed())
			{
				PendingMessages.Add(() => GetArticles(count));
				Connect();
				return;
			}

			var request = new HermesGetArticlesWSRequest
			{
				count = count
			};

			SendMessage(GetArticlesAction, request);
		}

		public void RegisterArticleView(string url)
		{
			if (IsConnectionClosed())
			{
				PendingMessages.Add(() => RegisterArticleView(url));
				Connect();
				return;
			}

			var request = new HermesArticleViewRequest
			{
				url = url
			};

			SendMessage(RegisterArticleViewAction, request);
		}

		private void SendMessage(string action, object data)
		{
			// data is serialized to a string before going into the envelope, matching the two-step
			// read in OnConnectionMessage. Connection is used without a null check, so callers
			// test IsConnectionClosed first.
			string message = JsonConvert.SerializeObject(new HermesWSMessage
			{
				action = action,
				data = JsonConvert.SerializeObject(data)
			});

			Log.Debug(Tag, string.Format("SendMessage with json={0}", message));
			Connection.Send(message);
		}

		private static int RetryDelay(int attempts)
		{
			// Linear backoff with a ceiling: attempts times the per-attempt delay, capped at the
			// maximum.
			return Math.Min(HConstants.HermesClientMaxRetryDelayMillis, HConstants.HermesClientExtraDelayByAttemptMillis * attempts);
		}
	}

	public class HermesWSMessage
	{
		// whitelist deserialization
		public string action { get; set; }
		public string data { get; set; }

		public override string ToString()
		{
			return string.Format("[HermesWSMessage: action={0}, data={1}]", action, data);
		}
	}

	public class HermesGetArticlesWSRequest
	{
		public int count { get; set; }

		public override string ToString()
		{
			return string.Format("[HermesGetArticlesWSRequest: count={0}]", count);
		}
	}
}
