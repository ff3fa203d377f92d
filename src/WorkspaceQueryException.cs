/*
 * Carries a server rejection's status code, with a flag for device authorization, out to callers
 * as an exception.
 */
using System;

namespace SelreRa
{
    /// <summary>
    /// Thrown when the server answers but rejects a request. The status is the server's verdict, not a
    /// transport failure.
    /// </summary>
    public sealed class WorkspaceQueryException : Exception
    {
        public readonly int Status;
        public readonly bool DeviceAuthorization;

        /// <summary>
        /// The device-authorization flag defaults to false.
        /// </summary>
        public WorkspaceQueryException(int status) : this(status, false) { }

        public WorkspaceQueryException(int status, bool deviceAuthorization) : base("Query request failed")
        {
            Status = status;
            DeviceAuthorization = deviceAuthorization;
        }
    }
}
