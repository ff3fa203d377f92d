/*
 * Interim declaration (issue 3): only the member SelfUpdatePanel reads, so UpdateMarkdown.cs
 * compiles before the self-update issue writes the update deployment. Replace with that one.
 */
using System;

namespace SelreRa
{
    public sealed class UpdateDeployment
    {
        public static UpdateDeployment Current { get { throw new NotSupportedException(); } }
        public string ManualUrl;
    }
}
