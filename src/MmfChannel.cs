using System.IO.MemoryMappedFiles;
using System.Text;

namespace LiveAgent;

/// <summary>
/// IPC between the interactive agent and the session-0 service —
/// a memory-mapped buffer (4-byte length prefix + UTF-8) with event coordination.
/// The producer waits (≤250 ms) for DataRead, writes, then signals DataReady.
/// </summary>
public class MmfChannel : IDisposable
{
    private readonly string _channelName;
    private MemoryMappedFile? _mmf;
    private EventWaitHandle? _dataReadyEvent;
    private EventWaitHandle? _dataReadEvent;
    private Thread? _listenerThread;
    private CancellationTokenSource? _cancellationTokenSource;
    private bool _disposed;

    private readonly int _bufferSize = 6 * 1024 * 1024; // 6 MB

    public MmfChannel(string channelName)
    {
        _channelName = channelName;
        _mmf = MemoryMappedFile.CreateOrOpen(_channelName, _bufferSize);
        // Both processes open the same map and events by name, and CreateOrOpen reuses a map that
        // already exists.
        _dataReadyEvent = new EventWaitHandle(false, EventResetMode.AutoReset, _channelName + "_DataReady");
        // DataRead starts signalled so the first send doesn't wait. AutoReset lets exactly one
        // waiter through per Set.
        _dataReadEvent = new EventWaitHandle(true, EventResetMode.AutoReset, _channelName + "_DataRead");
    }

    public bool SendMessage(string payload, int timeoutMs = 250)
    {
        // An empty payload reports success without writing, so receivers never see an empty
        // message.
        if (string.IsNullOrEmpty(payload)) return true;
        if (_disposed) return false;

        try
        {
            byte[] buffer = Encoding.UTF8.GetBytes(payload);
            // Four bytes hold the length prefix, so the largest payload is 6,291,456 − 4 =
            // 6,291,452 bytes.
            if (buffer.Length > _bufferSize - 4) return false;

            // Wait for the reader to finish with the previous message
            if (!_dataReadEvent!.WaitOne(timeoutMs)) return false;

            try
            {
                using var accessor = _mmf!.CreateViewAccessor();
                // Length goes at offset 0 and payload at offset 4, the layout ReceiveOne reads.
                accessor.Write(0, buffer.Length);
                accessor.WriteArray(4, buffer, 0, buffer.Length);
            }
            catch
            {
                // Writing failed — put DataRead back, or every later send returns false
                // by waiting out a timeout it can never win. Mirrors ReceiveOne's finally.
                _dataReadEvent!.Set();
                throw;
            }

            // Signal only after the whole message is written, so the reader never sees a partial
            // one.
            _dataReadyEvent!.Set();
            return true;
        }
        catch (Exception) { return false; }
    }

    public void StartListening(Action<string> callback)
    {
        if (_listenerThread != null || _disposed) return;

        _cancellationTokenSource = new CancellationTokenSource();
        var token = _cancellationTokenSource.Token;

        _listenerThread = new Thread(() =>
        {
            // Drain a message deposited before we started listening, then set DataRead
            // so no sender waits out its timeout meanwhile.
            try { if (_dataReadyEvent!.WaitOne(0)) ReceiveOne(callback); }
            catch (Exception) { }
            finally { _dataReadEvent!.Set(); }

            while (!token.IsCancellationRequested)
            {
                try
                {
                    if (_dataReadyEvent!.WaitOne(500)) // 500ms timeout to check cancellation
                    {
                        if (token.IsCancellationRequested) break;
                        ReceiveOne(callback);
                    }
                }
                catch (Exception) { Thread.Sleep(1000); }
            }
        });
        _listenerThread.IsBackground = true;
        _listenerThread.Start();
    }

    private void ReceiveOne(Action<string> callback)
    {
        string receivedData = "";
        try
        {
            using (var accessor = _mmf!.CreateViewAccessor())
            {
                int length = accessor.ReadInt32(0);
                // A length outside 1 to buffer−4, such as a zeroed map, yields an empty string,
                // and the callback is skipped.
                if (length > 0 && length <= _bufferSize - 4)
                {
                    byte[] buffer = new byte[length];
                    accessor.ReadArray(4, buffer, 0, length);
                    receivedData = Encoding.UTF8.GetString(buffer);
                }
            }
        }
        finally
        {
            // Set in finally so a failed read still frees the sender.
            _dataReadEvent!.Set(); // Signal ready for next message
        }

        // The callback runs after DataRead is set, so a slow callback doesn't hold up the next
        // send.
        if (!string.IsNullOrEmpty(receivedData))
            callback(receivedData);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();

        _dataReadyEvent?.Dispose();
        _dataReadEvent?.Dispose();
        _mmf?.Dispose();
    }
}
