using System.Diagnostics;
using System.IO;

namespace FoxTerm;

/// <summary>Chunked raw file upload with cancellation and progress reporting.</summary>
internal static class RawFileTransfer
{
    internal static long Send(Stream source, Action<byte[]> write,
        Func<bool> cancelled, Action<long, long> progress)
    {
        // Reading Length requires a seekable stream.
        long total = source.Length, done = 0;
        byte[] buffer = new byte[256];
        while (true)
        {
            // Checked before each chunk, so a chunk already being written finishes first.
            if (cancelled())
                throw new OperationCanceledException("File send cancelled; pending delivery may be uncertain.");
            int read = source.Read(buffer, 0, buffer.Length);
            if (read == 0)
                break;
            // The buffer is reused, so every write gets its own array.
            byte[] chunk = new byte[read];
            Buffer.BlockCopy(buffer, 0, chunk, 0, read);
            write(chunk);
            done += read;
            progress(done, total);
        }
        // Report final progress even for an empty file.
        progress(done, total);
        return done;
    }
}

/// <summary>Exact-byte protocol reader that preserves replies until synchronized.</summary>
internal sealed class TransferInbox
{
    readonly object gate = new();
    readonly Queue<byte> bytes = new();
    bool active;
    Exception? error;

    internal void Begin()
    {
        lock (gate)
        {
            if (active)
                throw new InvalidOperationException("A protocol transfer is already running.");
            // Clear leftovers so bytes from an earlier transfer are never read.
            bytes.Clear(); error = null; active = true;
        }
    }

    internal void End()
    {
        lock (gate) { active = false; bytes.Clear(); Monitor.PulseAll(gate); }
    }

    internal void Add(string text)
    {
        lock (gate)
        {
            if (!active || error is not null)
                return;
            foreach (char value in text)
            {
                // A standard packet is about 133 bytes. 4 KiB also covers long
                // negotiation replies while bounding memory during a stalled transfer.
                if (bytes.Count == 4 * 1024)
                {
                    error = new IOException("Protocol reply buffer overflowed. Transfer stopped rather than discarding replies.");
                    break;
                }
                // Each char is truncated to its low 8 bits, so only byte-per-char text
                // round-trips.
                bytes.Enqueue((byte)value);
            }
            Monitor.PulseAll(gate);
        }
    }

    // Block only in the protocol logic, never on the UI or receive thread.
    internal int Read(int timeout, Func<bool> cancelled)
    {
        Stopwatch watch = Stopwatch.StartNew();
        lock (gate)
        {
            while (active && !cancelled() && bytes.Count == 0 && error is null)
            {
                // Waits in slices of at most 25 ms so cancelled() is polled without a pulse. For
                // example, a 3000 ms timeout is up to 120 waits.
                int remaining = timeout - (int)watch.ElapsedMilliseconds;
                if (remaining <= 0)
                    return -1;
                Monitor.Wait(gate, Math.Min(remaining, 25));
            }
            // A stored error wins over bytes still queued.
            if (error is not null)
                throw error;
            if (cancelled() || !active)
                throw new OperationCanceledException();
            return bytes.Dequeue();
        }
    }
}
