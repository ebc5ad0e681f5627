/*
 * Runs queued write actions one at a time, in order, on a background thread that is started only
 * when needed, and caps both the bytes and the number of sends waiting. Each send gets its own
 * one-shot deadline timer. If a send's work throws, or it outlasts its deadline, the whole queue
 * stops, every waiting send completes with that error, and the failure callback runs at most once.
 * Callers Enqueue and may then Wait on the returned handle. Stop ends the queue permanently.
 */
namespace FoxTerm;

/// <summary>Ordered bounded writer with an independent send deadline.</summary>
internal sealed class OutboundQueue
{
    /// <summary>
    /// Done and Error are read and written only under the gate. Bytes is kept so that Complete
    /// releases exactly what Enqueue reserved.
    /// </summary>
    internal sealed class Send { internal Action Work = null!; internal int Bytes; internal int Timeout; internal bool Done; internal Exception? Error; }
    readonly object gate = new();
    readonly Action<Exception> failure;
    readonly int byteLimit;
    readonly int itemLimit;
    readonly Queue<Send> pending = new();
    /// <summary>
    /// Covers queued sends and the send being written, so in-flight bytes still count against
    /// byteLimit until Complete.
    /// </summary>
    int bytes;
    Thread? worker;
    Send? active;
    Exception? stopped;

    internal OutboundQueue(Action<Exception> failure, int byteLimit, int itemLimit)
    {
        this.failure = failure;
        if (byteLimit < 1 || itemLimit < 1)
            throw new ArgumentOutOfRangeException();
        this.byteLimit = byteLimit;
        this.itemLimit = itemLimit;
    }

    internal Send Enqueue(Action work, int count, int timeout)
    {
        ArgumentNullException.ThrowIfNull(work);
        if (count < 0 || timeout < 1)
            throw new ArgumentOutOfRangeException();
        lock (gate)
        {
            if (stopped is not null)
                throw new InvalidOperationException("Connection send queue is closed.", stopped);
            // Comparing against byteLimit - bytes avoids overflowing bytes + count. For example,
            // with 1,048,576 allowed and 1,048,000 reserved, a 1,000-byte send is refused. The
            // item cap counts only queued sends, not the active one. A refusal leaves the queue
            // running.
            if (count > byteLimit - bytes || pending.Count >= itemLimit)
                throw new IOException("The connection send queue is full. This send was not accepted.");
            Send send = new() { Work = work, Bytes = count, Timeout = timeout };
            pending.Enqueue(send); bytes += count;
            // Run clears worker under this same gate when it finds nothing to do, so a send
            // accepted after the thread exits starts a new one.
            if (worker is null)
            {
                worker = new Thread(Run) { IsBackground = true, Name = "FoxTerm send" };
                worker.Start();
            }
            Monitor.PulseAll(gate);
            return send;
        }
    }

    internal void Wait(Send send)
    {
        lock (gate)
        {
            while (!send.Done)
                Monitor.Wait(gate);
            if (send.Error is not null)
                throw send.Error;
        }
    }

    internal int Stop(Exception? error)
    {
        lock (gate)
        {
            if (stopped is not null)
                return 0;
            // The active send counts only if it has not already completed.
            int count = pending.Count + (active is { Done: false } ? 1 : 0);
            stopped = error ?? new InvalidOperationException("Connection closed; delivery of an in-flight send is uncertain.");
            if (active is not null)
                Complete(active, stopped);
            while (pending.Count > 0)
                Complete(pending.Dequeue(), stopped);
            Monitor.PulseAll(gate);
            return count;
        }
    }

    void Complete(Send send, Exception? error)
    {
        if (send.Done)
            return;
        // The Done guard releases bytes once, even when Stop and Run both complete the same send.
        send.Error = error; send.Done = true; bytes -= send.Bytes; Monitor.PulseAll(gate);
    }

    void Fail(Exception error)
    {
        lock (gate)
        {
            // A queue that the deadline or its owner already stopped has reported its failure.
            if (stopped is not null)
                return;
            Stop(error);
        }
        failure?.Invoke(error);
    }

    void Run()
    {
        while (true)
        {
            Send send;
            lock (gate)
            {
                if (pending.Count == 0 || stopped is not null)
                {
                    worker = null;
                    return;
                }
                send = pending.Dequeue(); active = send;
            }
            using System.Threading.Timer timer = new(_ =>
            {
                // Fires once after send.Timeout ms. If the send has already completed, including
                // through Stop, it does nothing. The running work is not interrupted; its later
                // result is ignored.
                Exception error = new TimeoutException("Send deadline exceeded. Delivery is uncertain; reconnect before sending again.");
                lock (gate)
                {
                    if (send.Done)
                        return;
                    Stop(error);
                }
                failure?.Invoke(error);
            }, null, send.Timeout, Timeout.Infinite);
            Exception? fault = null;
            try { send.Work(); }
            catch (Exception error) { fault = error; }
            if (fault is not null)
                Fail(fault);
            // If Stop already completed this send, this is a no-op, so Wait reports the queue's
            // stop error rather than fault.
            lock (gate) { Complete(send, fault); active = null; }
        }
    }
}
