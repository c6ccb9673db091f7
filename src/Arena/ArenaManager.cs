/*
 * Keeps an in-memory image of eight areas in fixed-size arrays, sized once in the constructor, and
 * a queue of pending write jobs. Each area has single accessors, and most have bulk ones, all
 * sharing one lock; bulk reads hand back copies, not the arrays themselves. The queue is separate
 * from the arrays and from the lock: enqueuing a job never changes an area, and RequeueWrite puts
 * a job back at the tail, behind any jobs queued in the meantime.
 */
using System.Collections.Concurrent;

namespace WhiskerHmiService.Arena;

/// <summary>
/// Per-area in-memory process image with single and bulk access (all access through this class).
///
/// Every area read and write is guarded by one ReaderWriterLockSlim:
/// reads take the read lock, writes take the write lock.
///
/// Write-back queue: callers push write jobs via EnqueueWrite,
/// the communication side pops them with TryDequeueWrite and pushes them to the field.
/// </summary>
public class ArenaManager
{
    // ── Local area IDs ──────────────────────────────────────

    public static class LocalAreaIds
    {
        /// <summary>
        /// These ids tag write jobs with the area they target; EnqueueWriteMd is the only shown
        /// member that supplies one itself.
        /// </summary>
        public const byte DI = 0; public const byte DQ = 1;
        public const byte AI = 2; public const byte AQ = 3;
        public const byte MB = 4; public const byte MW = 5;
        public const byte MR = 6; public const byte MD = 7;
    }

    // ── Digital areas ──────────────────────────────────────────

    private readonly bool[] _di;
    private readonly bool[] _dq;

    // ── Analog areas ───────────────────────────────────────────

    private readonly int[] _ai;
    private readonly int[] _aq;

    // ── Memory areas ───────────────────────────────────────────

    private readonly bool[] _mb;
    private readonly int[] _mw;
    private readonly int[] _md;
    private readonly float[] _mr;

    // ── Write queue ────────────────────────────────────────────

    private readonly ConcurrentQueue<WriteEvent> _writeQueue = new();

    /// <summary>
    /// Only the field matching the EnqueueWrite overload carries the value, and the other two hold
    /// defaults (0, 0f, false). Nothing in the record marks which overload made it, so a 0 or false
    /// in a field cannot tell a real value from a default.
    /// </summary>
    public record WriteEvent(byte ArenaId, int Offset, int IntValue, float FloatValue, bool BoolValue);

    /// <summary>Enqueue a write job (bool) for Communication to push to field.</summary>
    public void EnqueueWrite(byte arenaId, int offset, bool value)
        => _writeQueue.Enqueue(new WriteEvent(arenaId, offset, 0, 0f, value));

    /// <summary>Enqueue a write job (int) for Communication to push to field.</summary>
    public void EnqueueWrite(byte arenaId, int offset, int value)
        => _writeQueue.Enqueue(new WriteEvent(arenaId, offset, value, 0f, false));

    /// <summary>Enqueue a write job (float) for Communication to push to field.</summary>
    public void EnqueueWrite(byte arenaId, int offset, float value)
        => _writeQueue.Enqueue(new WriteEvent(arenaId, offset, 0, value, false));

    /// <summary>Pop next write job. Returns false if queue empty.</summary>
    public bool TryDequeueWrite(out WriteEvent writeEvent)
        => _writeQueue.TryDequeue(out writeEvent);

    /// <summary>Current write queue depth.</summary>
    public int WriteQueueCount => _writeQueue.Count;

    /// <summary>Push a write job back onto the end of the write queue.</summary>
    public void RequeueWrite(WriteEvent writeEvent)
        => _writeQueue.Enqueue(writeEvent);

    // ── Slot counts (for bulk snapshot sizing) ────────────────

    public int DiSize => _di.Length;
    public int DqSize => _dq.Length;
    public int AiSize => _ai.Length;
    public int AqSize => _aq.Length;
    public int MbSize => _mb.Length;
    public int MwSize => _mw.Length;
    public int MdSize => _md.Length;
    public int MrSize => _mr.Length;

    /// <summary>
    /// One lock covers all eight areas, so a write to any area briefly blocks readers of every
    /// area. It is created without recursion support, so code that calls one accessor while already
    /// holding the lock on the same thread would throw LockRecursionException.
    /// </summary>
    private readonly ReaderWriterLockSlim _lock = new();

    /// <summary>
    /// Each argument is a slot count. A zero gives an area where every access throws, and a
    /// negative value makes the array allocation throw.
    /// </summary>
    public ArenaManager(int di = 4096, int dq = 4096,
                        int ai = 2048, int aq = 2048,
                        int mb = 4096, int mw = 4096,
                        int md = 2048, int mr = 4096)
    {
        _di = new bool[di];
        _dq = new bool[dq];
        _ai = new int[ai];
        _aq = new int[aq];
        _mb = new bool[mb];
        _mw = new int[mw];
        _md = new int[md];
        _mr = new float[mr];
    }

    // ── Read/write methods ──────────────────────────────────

    public bool ReadDi(int offset) { _lock.EnterReadLock(); try { return _di[offset]; } finally { _lock.ExitReadLock(); } }
    /// <summary>
    /// The finally releases the lock even when the indexer throws IndexOutOfRangeException for a
    /// bad offset, so a failed access never leaves the lock held and other threads never stall on
    /// it.
    /// </summary>
    public void WriteDi(int offset, bool value) { _lock.EnterWriteLock(); try { _di[offset] = value; } finally { _lock.ExitWriteLock(); } }
    /// <summary>
    /// Array.Copy writes all of values starting at offset. If they don't fit, for example 10 values
    /// at offset 4090 in a 4096-slot area, it throws ArgumentException before copying, and the area
    /// keeps its old contents.
    /// </summary>
    public void WriteDiBulk(int offset, bool[] values) { _lock.EnterWriteLock(); try { Array.Copy(values, 0, _di, offset, values.Length); } finally { _lock.ExitWriteLock(); } }
    public bool[] ReadDiBulk(int offset, int count)
    {
        _lock.EnterReadLock();
        try
        {
            // A fresh array is returned, so later writes don't change the caller's snapshot.
            // ReadDiBulk(10, 3) gives slots 10, 11 and 12, count 0 gives an empty array, and a
            // range past the end throws with the lock still released.
            var result = new bool[count];
            Array.Copy(_di, offset, result, 0, count);
            return result;
        }
        finally { _lock.ExitReadLock(); }
    }

    public bool ReadDq(int offset) { _lock.EnterReadLock(); try { return _dq[offset]; } finally { _lock.ExitReadLock(); } }
    public void WriteDq(int offset, bool value) { _lock.EnterWriteLock(); try { _dq[offset] = value; } finally { _lock.ExitWriteLock(); } }
    public void WriteDqBulk(int offset, bool[] values) { _lock.EnterWriteLock(); try { Array.Copy(values, 0, _dq, offset, values.Length); } finally { _lock.ExitWriteLock(); } }
    public bool[] ReadDqBulk(int offset, int count)
    {
        _lock.EnterReadLock();
        try
        {
            var result = new bool[count];
            Array.Copy(_dq, offset, result, 0, count);
            return result;
        }
        finally { _lock.ExitReadLock(); }
    }

    public int ReadAi(int offset) { _lock.EnterReadLock(); try { return _ai[offset]; } finally { _lock.ExitReadLock(); } }
    public void WriteAi(int offset, int value) { _lock.EnterWriteLock(); try { _ai[offset] = value; } finally { _lock.ExitWriteLock(); } }
    public void WriteAiBulk(int offset, int[] values) { _lock.EnterWriteLock(); try { Array.Copy(values, 0, _ai, offset, values.Length); } finally { _lock.ExitWriteLock(); } }
    /// <summary>
    /// Same copy-under-read-lock pattern as ReadDiBulk, written on one line; the copy is taken
    /// while writers are blocked, so it reflects a single consistent moment of the area.
    /// </summary>
    public int[] ReadAiBulk(int offset, int count) { _lock.EnterReadLock(); try { var r = new int[count]; Array.Copy(_ai, offset, r, 0, count); return r; } finally { _lock.ExitReadLock(); } }

    public int ReadAq(int offset) { _lock.EnterReadLock(); try { return _aq[offset]; } finally { _lock.ExitReadLock(); } }
    public void WriteAq(int offset, int value) { _lock.EnterWriteLock(); try { _aq[offset] = value; } finally { _lock.ExitWriteLock(); } }
    public int[] ReadAqBulk(int offset, int count) { _lock.EnterReadLock(); try { var r = new int[count]; Array.Copy(_aq, offset, r, 0, count); return r; } finally { _lock.ExitReadLock(); } }

    public bool ReadMb(int offset) { _lock.EnterReadLock(); try { return _mb[offset]; } finally { _lock.ExitReadLock(); } }
    public void WriteMb(int offset, bool value) { _lock.EnterWriteLock(); try { _mb[offset] = value; } finally { _lock.ExitWriteLock(); } }
    public bool[] ReadMbBulk(int offset, int count)
    {
        _lock.EnterReadLock();
        try
        {
            var result = new bool[count];
            Array.Copy(_mb, offset, result, 0, count);
            return result;
        }
        finally { _lock.ExitReadLock(); }
    }

    public int ReadMw(int offset) { _lock.EnterReadLock(); try { return _mw[offset]; } finally { _lock.ExitReadLock(); } }
    public void WriteMw(int offset, int value) { _lock.EnterWriteLock(); try { _mw[offset] = value; } finally { _lock.ExitWriteLock(); } }
    public int[] ReadMwBulk(int offset, int count)
    {
        _lock.EnterReadLock();
        try
        {
            var result = new int[count];
            Array.Copy(_mw, offset, result, 0, count);
            return result;
        }
        finally { _lock.ExitReadLock(); }
    }

    public int ReadMd(int offset) { _lock.EnterReadLock(); try { return _md[offset]; } finally { _lock.ExitReadLock(); } }
    public void WriteMd(int offset, int value) { _lock.EnterWriteLock(); try { _md[offset] = value; } finally { _lock.ExitWriteLock(); } }
    /// <summary>
    /// Only queues a job tagged MD. _md keeps its old value until WriteMd is called, so a ReadMd
    /// straight after this still returns the previous value.
    /// </summary>
    public void EnqueueWriteMd(int offset, int value) => EnqueueWrite(LocalAreaIds.MD, offset, value);
    public int[] ReadMdBulk(int offset, int count)
    {
        _lock.EnterReadLock();
        try
        {
            var result = new int[count];
            Array.Copy(_md, offset, result, 0, count);
            return result;
        }
        finally { _lock.ExitReadLock(); }
    }

    public float ReadMr(int offset) { _lock.EnterReadLock(); try { return _mr[offset]; } finally { _lock.ExitReadLock(); } }
    public void WriteMr(int offset, float value) { _lock.EnterWriteLock(); try { _mr[offset] = value; } finally { _lock.ExitWriteLock(); } }
    public float[] ReadMrBulk(int offset, int count)
    {
        _lock.EnterReadLock();
        try
        {
            // A negative count makes this allocation throw OverflowException inside the try, so
            // the finally still releases the read lock.
            var result = new float[count];
            Array.Copy(_mr, offset, result, 0, count);
            return result;
        }
        finally { _lock.ExitReadLock(); }
    }
}
