using System.Net.WebSockets;
using System.Text;
using MITEVEX.Engine.ServicePackages;

namespace MITEVEX.Engine.Exchanges.Sockets
{
    /// <summary>
    /// A websocket client: connects with optional headers, reads frames in the background and hands
    /// each whole text message or binary packet to the derived class, then reports the close.
    /// </summary>
    public abstract class SWClientWebSocketBase
    {
        private ClientWebSocket? _socket;
        private CancellationTokenSource? _receiveCancellation;
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        protected IEngineExchangeServicePackage _exchangeServicePackage;

        protected SWClientWebSocketBase(IEngineExchangeServicePackage exchangeServicePackage)
        {
            _exchangeServicePackage = exchangeServicePackage;
        }

        /// <summary>
        /// True from a successful connect until the socket closes or fails.
        /// </summary>
        public bool IsConnected { get; private set; }

        public bool IsOpen => _socket?.State == WebSocketState.Open;

        protected abstract Task OnMessageReceived(string message);
        protected abstract Task OnDataReceived(byte[] data);
        protected abstract Task OnClosed();
        protected abstract Task OnConnected();

        protected async Task ConnectAsync(Uri uri, Dictionary<string, string>? headers)
        {
            var socket = new ClientWebSocket();
            foreach (var (name, value) in headers ?? new Dictionary<string, string>())
            {
                socket.Options.SetRequestHeader(name, value);
            }
            // The new socket connects before the old one is disposed, so a failed connect throws
            // here and leaves the previous socket and its state untouched.
            await socket.ConnectAsync(uri, CancellationToken.None);
            _socket?.Dispose();
            _socket = socket;
            _receiveCancellation = new CancellationTokenSource();
            IsConnected = true;
            // The loop is given this socket rather than reading _socket, so a loop left over from
            // an earlier connection keeps working on its own socket and cannot report a close for
            // the new one.
            _ = Task.Run(() => ReceiveLoop(socket, _receiveCancellation.Token));
            await OnConnected();
        }

        protected async Task SendTextAsync(string message)
        {
            // The socket is read once so a reconnect during the send cannot swap it mid-call.
            var socket = _socket;
            if (socket == null || socket.State != WebSocketState.Open)
            {
                return;
            }
            // ClientWebSocket allows one send in flight at a time, so concurrent callers queue
            // here.
            await _sendLock.WaitAsync();
            try
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        protected async Task CloseAsync(WebSocketCloseStatus status, string description)
        {
            var socket = _socket;
            if (socket != null && socket.State == WebSocketState.Open)
            {
                try
                {
                    await socket.CloseAsync(status, description, CancellationToken.None);
                }
                catch (WebSocketException)
                {
                    // A failed close handshake still drops the connection, so the close is
                    // reported below either way.
                    socket.Abort();
                }
            }
            await MarkClosed();
        }

        /// <summary>
        /// Drops the connection at once, without a close handshake.
        /// </summary>
        protected async Task AbortAsync()
        {
            _socket?.Abort();
            await MarkClosed();
        }

        private async Task ReceiveLoop(ClientWebSocket socket, CancellationToken cancellation)
        {
            var buffer = new byte[8192];
            using var message = new MemoryStream();
            try
            {
                while (!cancellation.IsCancellationRequested && socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(buffer, cancellation);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }
                    // Reads of up to 8192 bytes pile up here until the frame marked end of
                    // message, so a 20,000-byte message arrives in three reads and is handed on
                    // once.
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                    {
                        continue;
                    }
                    var bytes = message.ToArray();
                    // The stream is emptied but kept, so its capacity is reused for the next
                    // message.
                    message.SetLength(0);
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        await OnMessageReceived(Encoding.UTF8.GetString(bytes));
                    }
                    else
                    {
                        await OnDataReceived(bytes);
                    }
                }
            }
            catch (Exception) when (cancellation.IsCancellationRequested || socket.State != WebSocketState.Open)
            {
                // The connection went away; the close is reported below.
            }
            // Only the current socket's loop reports the close; a loop ending after a reconnect
            // has replaced its socket stays silent.
            if (_socket == socket)
            {
                await MarkClosed();
            }
        }

        private async Task MarkClosed()
        {
            _receiveCancellation?.Cancel();
            // OnClosed runs at most once per connection, whichever of close, abort or the receive
            // loop gets here first.
            if (IsConnected)
            {
                IsConnected = false;
                await OnClosed();
            }
        }

        public void Dispose()
        {
            _receiveCancellation?.Cancel();
            // Dispose clears IsConnected directly, so OnClosed is not raised for a disposed
            // client.
            IsConnected = false;
            _socket?.Dispose();
            _socket = null;
        }
    }
}
