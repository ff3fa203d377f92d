/*
 * A lobby failure the session raises itself, such as a Steam identity that changed under it,
 * carrying a code and an optional message.
 */
using System;

namespace SelreRa {
    public class MatcherException : Exception {
        public readonly string Code;
        public MatcherException(string code, string message) : base(message ?? code) { Code = code; }
    }
}
