// Stand-in for Websockets.Pcl (not served by any registry): a connection that hands on to
// System.Net.WebSockets.ClientWebSocket and raises the same events.
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Websockets
{
    public interface IWebSocketConnection : IDisposable
    {
        bool IsOpen { get; }
        event Action OnOpened;
        event Action OnClosed;
        event Action<string> OnError;
        event Action<string> OnMessage;
        event Action<IWebSocketConnection> OnDispose;
        void Open(string url);
        void Close();
        void Send(string message);
    }

    public static class WebSocketFactory
    {
        public static IWebSocketConnection Create() => new ClientConnection();
    }

    class ClientConnection : IWebSocketConnection
    {
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly SemaphoreSlim sendLock = new SemaphoreSlim(1);

        public bool IsOpen => socket.State == WebSocketState.Open;
        public event Action OnOpened;
        public event Action OnClosed;
        public event Action<string> OnError;
        public event Action<string> OnMessage;
        public event Action<IWebSocketConnection> OnDispose;

        public void Open(string url)
        {
            Task.Run(async () =>
            {
                try
                {
                    await socket.ConnectAsync(new Uri(url), CancellationToken.None);
                }
                catch (Exception e)
                {
                    OnError?.Invoke(e.Message);
                    return;
                }
                OnOpened?.Invoke();
                await Receive();
            });
        }

        async Task Receive()
        {
            var buffer = new byte[8192];
            var message = new StringBuilder();
            try
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        OnClosed?.Invoke();
                        return;
                    }
                    message.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    if (result.EndOfMessage)
                    {
                        OnMessage?.Invoke(message.ToString());
                        message.Clear();
                    }
                }
            }
            catch (Exception e)
            {
                if (socket.State == WebSocketState.Closed || socket.State == WebSocketState.Aborted && e is ObjectDisposedException)
                    OnClosed?.Invoke();
                else
                    OnError?.Invoke(e.Message);
            }
        }

        public void Close()
        {
            if (IsOpen)
                socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ContinueWith(t => { });
        }

        public void Send(string message)
        {
            Task.Run(async () =>
            {
                await sendLock.WaitAsync();
                try
                {
                    await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch (Exception e)
                {
                    OnError?.Invoke(e.Message);
                }
                finally
                {
                    sendLock.Release();
                }
            });
        }

        public void Dispose()
        {
            socket.Dispose();
            OnDispose?.Invoke(this);
        }
    }
}
