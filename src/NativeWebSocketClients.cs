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
