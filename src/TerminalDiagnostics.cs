/*
 * For failures a caller deliberately lets pass (a clean-up that may fail once the work is done):
 * the error is kept in the diagnostic log under the operation's name instead of being lost.
 */
using System;

namespace SelreRa
{
    public static class TerminalDiagnostics
    {
        public static void Suppress(string operation, Exception error)
        {
            Log.Error("suppressed", operation, "A failure was let pass.", error);
        }
    }
}
