using System;
using System.Threading;

namespace PeldeVo.Core
{
    /// <summary>
    /// RAII handle for one "開啟一個遊戲" slot. Holding it keeps that slot's
    /// <c>Local\FenvotixClient_Slot_N</c> reservation mutex open; Dispose() releases and closes it.
    /// </summary>
    public sealed class ClientSlot : IDisposable
    {
        public int SlotIndex { get; private set; }
        public string MutexName { get; private set; }
        private Mutex _mutex;
        private int _disposed;

        internal ClientSlot(int slotIndex, string mutexName, Mutex mutex)
        {
            SlotIndex = slotIndex;
            MutexName = mutexName;
            _mutex = mutex;
        }

        public void Dispose()
        {
            // Only the first Dispose call, from any thread, gets past this line.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            if (_mutex != null)
            {
                // ReleaseMutex throws when the calling thread does not own the mutex. That is
                // swallowed so the handle is still closed.
                try { _mutex.ReleaseMutex(); } catch { }
                try { _mutex.Dispose(); } catch { }
                _mutex = null;
            }
        }
    }
}
