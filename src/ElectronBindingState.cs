/*
 * Declares the states a companion-account binding can be in and the async session contract for
 * checking availability, creating a binding, polling its status and cancelling it.
 */
using System.Threading;

namespace SelreRa
{
    /// <summary>
    /// Hidden is 0, so it is the default value of this type.
    /// </summary>
    internal enum ElectronBindingState
    {
        Hidden,
        Loading,
        Ready,
        Bound,
        Expired,
        Unavailable,
        SignInRequired,
        Failed,
    }

    internal interface IElectronBindingSession
    {
        System.Threading.Tasks.Task<bool> BindingAvailableAsync(CancellationToken cancellation);
        System.Threading.Tasks.Task<ElectronBindingTicket> CreateBindingAsync(string requestId, CancellationToken cancellation);
        System.Threading.Tasks.Task<ElectronBindingTicket> BindingStatusAsync(string id, CancellationToken cancellation);
        System.Threading.Tasks.Task CancelBindingAsync(string id, CancellationToken cancellation);
    }
}
