// Stand-in for libomtnet (the OMT library, not served by the registry): only the members the desktop's
// capture manager calls, plus a sender. Sources live in this process: an OMTSend announces itself under
// "MACHINE (name)", OMTDiscovery lists the senders alive, and an OMTReceive hands out each new frame a
// sender sends, in a buffer of its own that stays valid until its next Receive or Dispose.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace libomtnet;

public enum OMTFrameType
{
    Video = 2
}

public enum OMTCodec
{
    BGRA,
    UYVY
}

public struct OMTMediaFrame
{
    public OMTFrameType Type;
    public OMTCodec Codec;
    public int Width;
    public int Height;
    /// <summary>Bytes from one row to the next; can exceed Width times the pixel size.</summary>
    public int Stride;
    public IntPtr Data;
    public int DataLength;
}

public sealed class OMTDiscovery
{
    private static readonly OMTDiscovery Instance = new();
    internal static readonly ConcurrentDictionary<string, OMTSend> Senders = new();

    private OMTDiscovery() { }

    public static OMTDiscovery GetInstance() => Instance;

    /// <summary>The addresses of the sources alive now, sorted.</summary>
    public string[] GetAddresses() => Senders.Keys.OrderBy(a => a, StringComparer.Ordinal).ToArray();
}

public sealed class OMTSend : IDisposable
{
    private readonly object _sync = new();
    private byte[]? _frame;
    private OMTMediaFrame _header;
    private long _sequence;

    public OMTSend(string name)
    {
        Address = $"{Environment.MachineName} ({name})";
        if (!OMTDiscovery.Senders.TryAdd(Address, this))
            throw new InvalidOperationException($"A source named {Address} already exists.");
    }

    public string Address { get; }

    /// <summary>Sends a video frame (its Data holds Height rows of Stride bytes); answers the bytes taken.</summary>
    public int Send(OMTMediaFrame frame)
    {
        if (frame.Type != OMTFrameType.Video || frame.Data == IntPtr.Zero) return 0;
        int length = frame.Stride * frame.Height;
        lock (_sync)
        {
            if (_frame == null || _frame.Length != length) _frame = new byte[length];
            Marshal.Copy(frame.Data, _frame, 0, length);
            _header = frame;
            _header.DataLength = length;
            _sequence++;
            Monitor.PulseAll(_sync);
        }
        return length;
    }

    /// <summary>Copies the newest frame after <paramref name="seenSequence"/> into the buffer, waiting up to the timeout.</summary>
    internal bool TryTake(ref long seenSequence, int millisecondsTimeout, ref byte[]? buffer, out OMTMediaFrame header)
    {
        var deadline = Environment.TickCount64 + millisecondsTimeout;
        lock (_sync)
        {
            while (_sequence == seenSequence || _frame == null)
            {
                var left = deadline - Environment.TickCount64;
                if (left <= 0 || !Monitor.Wait(_sync, (int)left))
                {
                    header = default;
                    return false;
                }
            }
            if (buffer == null || buffer.Length != _frame.Length) buffer = new byte[_frame.Length];
            Buffer.BlockCopy(_frame, 0, buffer, 0, _frame.Length);
            header = _header;
            seenSequence = _sequence;
            return true;
        }
    }

    public void Dispose() => OMTDiscovery.Senders.TryRemove(new KeyValuePair<string, OMTSend>(Address, this));
}

public sealed class OMTReceive : IDisposable
{
    private readonly string _address;
    private readonly OMTFrameType _frameTypes;
    private byte[]? _buffer;
    private GCHandle _pin;
    private long _seenSequence;

    public OMTReceive(string address, OMTFrameType frameTypes)
    {
        _address = address;
        _frameTypes = frameTypes;
    }

    /// <summary>
    /// Fills <paramref name="frame"/> with the next video frame of the source, waiting up to the
    /// timeout for one; false when none came (also while the source is not there).
    /// </summary>
    public bool Receive(OMTFrameType frameTypes, int millisecondsTimeout, ref OMTMediaFrame frame)
    {
        if (frameTypes != OMTFrameType.Video || _frameTypes != OMTFrameType.Video) return false;
        var deadline = Environment.TickCount64 + millisecondsTimeout;
        while (true)
        {
            var left = (int)Math.Max(0, deadline - Environment.TickCount64);
            if (OMTDiscovery.Senders.TryGetValue(_address, out var sender))
            {
                var buffer = _buffer;
                if (sender.TryTake(ref _seenSequence, left, ref buffer, out var header))
                {
                    if (!ReferenceEquals(buffer, _buffer)) Repin(buffer!);
                    frame = header;
                    frame.Data = _pin.AddrOfPinnedObject();
                    return true;
                }
            }
            else if (left > 0)
            {
                Thread.Sleep(Math.Min(left, 20));
            }
            if (Environment.TickCount64 >= deadline) return false;
        }
    }

    private void Repin(byte[] buffer)
    {
        if (_pin.IsAllocated) _pin.Free();
        _buffer = buffer;
        _pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
    }

    public void Dispose()
    {
        if (_pin.IsAllocated) _pin.Free();
        _buffer = null;
    }
}
