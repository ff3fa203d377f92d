/*
 * An exception that carries a numeric status and whether the outcome is unknown, alongside its
 * message.
 */
using System;

namespace SelreRa
{
    public sealed class NativeCommerceException : Exception
    {
        public readonly int Status;
        public readonly bool OutcomeUnknown;
        public NativeCommerceException(string message, int status, bool unknown) : base(message)
        {
            Status = status;
            OutcomeUnknown = unknown;
        }
    }
}
