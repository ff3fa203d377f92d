/*
 * One state of the QR pairing flow as the binding panel draws it: the state, the QR image as PNG
 * bytes while a code is shown, and the whole seconds left before that code expires.
 */
namespace SelreRa {
    internal sealed class ElectronBindingSnapshot {
        internal readonly ElectronBindingState State;
        /// <summary>
        /// The same array is passed on with every countdown snapshot of one ticket, so the panel
        /// can compare by reference.
        /// </summary>
        internal readonly byte[] QrPng;
        internal readonly int RemainingSeconds;
        internal ElectronBindingSnapshot(ElectronBindingState state) : this(state, null, 0) { }
        internal ElectronBindingSnapshot(ElectronBindingState state, byte[] qrPng, int remainingSeconds) {
            State = state; QrPng = qrPng; RemainingSeconds = remainingSeconds;
        }
    }
}
