/*
 * Held by a worker process for the launcher that started it: a handle to the parent opened at
 * start, so a reused process id cannot pass for it. Once the parent has ended, EnsureAlive cancels
 * the worker's work.
 */
using System;
using System.ComponentModel;

namespace SelreRa {
    sealed class WorkerOwner : IDisposable {
        readonly VerifiedProcessHandle parent;
        /// <summary>
        /// A parent that is already gone (Win32 error 87) cancels at once.
        /// </summary>
        public WorkerOwner(int parentId) {
            try { parent = VerifiedProcessHandle.Open(parentId, false); }
            catch (Win32Exception error) {
                if (error.NativeErrorCode == 87) throw new OperationCanceledException("The launcher has exited.");
                throw;
            }
        }
        public void EnsureAlive() {
            if (!parent.IsAlive) throw new OperationCanceledException("The launcher has exited.");
        }
        public void Dispose() { parent.Dispose(); }
    }
}
