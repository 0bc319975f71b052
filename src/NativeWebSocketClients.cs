using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

internal interface IConnectionStatus
{
    bool IsOpen();

    object GetSocket();

    void Reset();
}

internal interface IRestartable
{
    void Restart();
}

internal interface IWebSocketClient : IDisposable
{
    void Connect(Uri url, Dictionary<string, string> headers, int timeoutSeconds, CancellationToken cancellationToken);

    void Send(byte[] bytes, int timeoutSeconds, CancellationToken cancellationToken);

    /// <summary>
    /// Returns false when the stream ends without a usable message; finalStreamStatus carries the
    /// reason for logging.
    /// </summary>
    bool Receive(MemoryStream buffer, CancellationToken cancellationToken, out string finalStreamStatus);

    void Abort();

    bool IsOpen();

    void Close();
}

/// <summary>
/// IWebSocketClient over the .NET ClientWebSocket; blocking calls for the CPLLCWS connection thread.
/// </summary>
internal sealed class NativeWebSocketClient : IWebSocketClient
{
    private readonly System.Net.WebSockets.ClientWebSocket _socket = new System.Net.WebSockets.ClientWebSocket();
    private readonly Action<string> _onConsole;

    public NativeWebSocketClient(Action<string> onConsole)
    {
        _onConsole = onConsole;
    }

    /// <summary>
    /// Applies the headers and connects within timeoutSeconds; a timeout throws OperationCanceledException.
    /// </summary>
    public void Connect(Uri url, Dictionary<string, string> headers, int timeoutSeconds, CancellationToken cancellationToken)
    {
        if (headers != null)
        {
            foreach (var header in headers) _socket.Options.SetRequestHeader(header.Key, header.Value);
        }
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            _socket.ConnectAsync(url, timeout.Token).GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Sends the bytes as one text message; a timeout aborts the socket.
    /// </summary>
    public void Send(byte[] bytes, int timeoutSeconds, CancellationToken cancellationToken)
    {
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            _socket.SendAsync(new ArraySegment<byte>(bytes), System.Net.WebSockets.WebSocketMessageType.Text, true, timeout.Token).GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Fills buffer with all frames of one message; false with the close status when the peer closes.
    /// </summary>
    public bool Receive(MemoryStream buffer, CancellationToken cancellationToken, out string finalStreamStatus)
    {
        var chunk = new byte[16384];
        while (true)
        {
            var result = _socket.ReceiveAsync(new ArraySegment<byte>(chunk), cancellationToken).GetAwaiter().GetResult();
            if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
            {
                finalStreamStatus = result.CloseStatus + " " + result.CloseStatusDescription;
                return false;
            }
            buffer.Write(chunk, 0, result.Count);
            if (result.EndOfMessage)
            {
                finalStreamStatus = null;
                return true;
            }
        }
    }

    public void Abort()
    {
        _socket.Abort();
    }

    public bool IsOpen()
    {
        return _socket.State == System.Net.WebSockets.WebSocketState.Open;
    }

    /// <summary>
    /// Normal closure handshake, waited for at most 3 seconds; failures only reach the console.
    /// </summary>
    public void Close()
    {
        try
        {
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
            {
                _socket.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, string.Empty, timeout.Token).GetAwaiter().GetResult();
            }
        }
        catch (Exception ex)
        {
            if (_onConsole != null) _onConsole("Close: " + ex.Message);
        }
    }

    public void Dispose()
    {
        _socket.Dispose();
    }
}
