using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

/// <summary>
/// The project's own RFC 6455 client over a TcpClient, with an SslStream for wss.
/// 
/// • Frames out are masked; frames in must not be; continuation frames are joined until FIN.
/// • Pings are answered with pongs; a close is answered with a close and ends Receive.
/// </summary>
internal sealed class RawWebSocketClient : IWebSocketClient
{
    private const string cGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

    private readonly Action<string> _onConsole;

    /// <summary>
    /// Serializes frame writes: Send, the pong of the receive thread and Close.
    /// </summary>
    private readonly object _writeLock = new object();

    private TcpClient _tcp;
    private Stream _stream;
    private volatile bool _open;
    private bool _closeSent;

    public RawWebSocketClient(Action<string> onConsole)
    {
        _onConsole = onConsole;
    }

    /// <summary>
    /// TCP connect, TLS for wss and the HTTP/1.1 upgrade, all within timeoutSeconds; a refused
    /// upgrade throws WebSocketException.
    /// </summary>
    public void Connect(Uri url, Dictionary<string, string> headers, int timeoutSeconds, CancellationToken cancellationToken)
    {
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            var token = timeout.Token;
            _tcp = new TcpClient();
            _tcp.ConnectAsync(url.Host, url.Port, token).AsTask().GetAwaiter().GetResult();
            _stream = _tcp.GetStream();
            if (url.Scheme == "wss")
            {
                var ssl = new SslStream(_stream, false);
                _stream = ssl;
                ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = url.IdnHost,
                    RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None
                }, token).GetAwaiter().GetResult();
            }

            var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
            var request = new StringBuilder();
            request.Append("GET " + url.PathAndQuery + " HTTP/1.1\r\nHost: " + url.Authority + "\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n");
            request.Append("Sec-WebSocket-Key: " + key + "\r\nSec-WebSocket-Version: 13\r\n");
            if (headers != null)
            {
                foreach (var header in headers) request.Append(header.Key + ": " + header.Value + "\r\n");
            }
            var bytes = Encoding.UTF8.GetBytes(request.Append("\r\n").ToString());
            _stream.WriteAsync(bytes, 0, bytes.Length, token).GetAwaiter().GetResult();

            // Read byte by byte, so frames the server sends right after the answer stay unread.
            var status = ReadLine(token);
            string accept = null;
            for (var line = ReadLine(token); line.Length > 0; line = ReadLine(token))
            {
                var colon = line.IndexOf(':');
                if (colon > 0 && string.Equals(line.Substring(0, colon).Trim(), "Sec-WebSocket-Accept", StringComparison.OrdinalIgnoreCase))
                    accept = line.Substring(colon + 1).Trim();
            }
            var parts = status.Split(' ');
            if (parts.Length < 2 || parts[1] != "101")
                throw new WebSocketException("Upgrade refused: " + status);
            if (accept != Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + cGuid))))
                throw new WebSocketException("Upgrade refused: wrong Sec-WebSocket-Accept.");
            _open = true;
        }
    }

    private string ReadLine(CancellationToken token)
    {
        var line = new StringBuilder();
        var one = new byte[1];
        while (true)
        {
            Read(one, 1, token);
            if (one[0] == '\n') return line.ToString().TrimEnd('\r');
            if (line.Length > 8192) throw new WebSocketException("Upgrade answer too long.");
            line.Append((char)one[0]);
        }
    }

    /// <summary>
    /// Reads exactly count bytes; the end of the stream throws EndOfStreamException.
    /// </summary>
    private void Read(byte[] buffer, int count, CancellationToken token)
    {
        _stream.ReadExactlyAsync(buffer, 0, count, token).AsTask().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Writes one masked frame with FIN set and a 7, 16 or 64-bit length.
    /// </summary>
    private void WriteFrame(int opcode, byte[] payload, CancellationToken token)
    {
        var n = payload.Length;
        var frame = new byte[n + 14];
        frame[0] = (byte)(0x80 | opcode);
        var at = 2;
        if (n < 126)
        {
            frame[1] = (byte)(0x80 | n);
        }
        else if (n <= 0xFFFF)
        {
            frame[1] = 0x80 | 126;
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(2), (ushort)n);
            at = 4;
        }
        else
        {
            frame[1] = 0x80 | 127;
            BinaryPrimitives.WriteInt64BigEndian(frame.AsSpan(2), n);
            at = 10;
        }
        RandomNumberGenerator.Fill(frame.AsSpan(at, 4));
        for (var i = 0; i < n; i++) frame[at + 4 + i] = (byte)(payload[i] ^ frame[at + (i & 3)]);
        lock (_writeLock)
        {
            _stream.WriteAsync(frame, 0, at + 4 + n, token).GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Sends one masked text frame; a timeout aborts the socket, since a frame may be cut.
    /// </summary>
    public void Send(byte[] bytes, int timeoutSeconds, CancellationToken cancellationToken)
    {
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            try
            {
                WriteFrame(0x1, bytes, timeout.Token);
            }
            catch (OperationCanceledException)
            {
                Abort();
                throw;
            }
        }
    }

    /// <summary>
    /// Fills buffer with one whole message; false with code and reason when the server closes.
    /// </summary>
    public bool Receive(MemoryStream buffer, CancellationToken cancellationToken, out string finalStreamStatus)
    {
        var head = new byte[8];
        while (true)
        {
            Read(head, 2, cancellationToken);
            var fin = (head[0] & 0x80) != 0;
            var opcode = head[0] & 0x0F;
            var masked = (head[1] & 0x80) != 0;
            long length = head[1] & 0x7F;
            if (length == 126)
            {
                Read(head, 2, cancellationToken);
                length = BinaryPrimitives.ReadUInt16BigEndian(head);
            }
            else if (length == 127)
            {
                Read(head, 8, cancellationToken);
                length = BinaryPrimitives.ReadInt64BigEndian(head);
            }
            if (masked || length < 0 || length > int.MaxValue)
                throw new WebSocketException("Invalid frame from server.");
            var payload = new byte[length];
            Read(payload, payload.Length, cancellationToken);

            if (opcode == 0x8)
            {
                var code = payload.Length >= 2 ? BinaryPrimitives.ReadUInt16BigEndian(payload) : 1005;
                finalStreamStatus = code + " " + Encoding.UTF8.GetString(payload, Math.Min(2, payload.Length), Math.Max(0, payload.Length - 2));
                // Echoes the status code, as RFC 6455 asks of the answering close.
                SendClose(payload.Length >= 2 ? payload.AsSpan(0, 2).ToArray() : new byte[0]);
                return false;
            }
            if (opcode == 0x9)
            {
                WriteFrame(0xA, payload, cancellationToken);
            }
            else if (opcode <= 0x2)
            {
                buffer.Write(payload, 0, payload.Length);
                if (fin)
                {
                    finalStreamStatus = null;
                    return true;
                }
            }
        }
    }

    /// <summary>
    /// Sends the close frame once, bounded by 3 seconds; failures only reach the console.
    /// </summary>
    private void SendClose(byte[] payload)
    {
        _open = false;
        lock (_writeLock)
        {
            if (_closeSent) return;
            _closeSent = true;
            try
            {
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
                {
                    WriteFrame(0x8, payload, timeout.Token);
                }
            }
            catch (Exception ex)
            {
                if (_onConsole != null) _onConsole("Close: " + ex.Message);
            }
        }
    }

    public void Abort()
    {
        _open = false;
        try
        {
            if (_stream != null) _stream.Dispose();
            if (_tcp != null) _tcp.Dispose();
        }
        catch
        {
        }
    }

    public bool IsOpen()
    {
        return _open;
    }

    /// <summary>
    /// Sends a close frame with code 1000 (normal closure).
    /// </summary>
    public void Close()
    {
        SendClose(new byte[] { 0x03, 0xE8 });
    }

    public void Dispose()
    {
        Abort();
    }
}
