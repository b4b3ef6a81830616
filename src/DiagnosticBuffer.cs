/*
 * Thread-safe bounded message queue: writers add until 256 messages are pending, and further
 * writes are only counted as dropped. The reader drains messages and takes the dropped count,
 * resetting it to zero.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace OmniShock.Repo;

internal sealed class DiagnosticBuffer
{
    internal const int Capacity = 256;
    internal const int PerFrameBudget = 32;
    private readonly ConcurrentQueue<string> _messages = new();
    private int _count;
    private int _dropped;

    internal void Write(string message)
    {
        // The slot is reserved before enqueueing; on overflow it is handed back, so the count
        // passes Capacity only for that moment.
        if (Interlocked.Increment(ref _count) > Capacity)
        {
            Interlocked.Decrement(ref _count);
            Interlocked.Increment(ref _dropped);
            return;
        }
        _messages.Enqueue(message);
    }

    internal bool TryRead(out string message)
    {
        if (!_messages.TryDequeue(out message!))
            return false;
        Interlocked.Decrement(ref _count);
        return true;
    }

    internal int TakeDroppedCount() => Interlocked.Exchange(ref _dropped, 0);
}
