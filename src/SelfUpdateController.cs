/*
 * Interim declaration (issue 3): only the members SelfUpdatePanel uses, so UpdateMarkdown.cs
 * compiles before the self-update issue brings SelfUpdate.cs, which holds the real controller,
 * into the build. It cannot be constructed. Delete this file when SelfUpdate.cs is built.
 */
using System;
using System.Threading.Tasks;

namespace SelreRa
{
    public sealed class SelfUpdateController
    {
        SelfUpdateController() { }
        public event Action Changed;
        public Version CurrentVersion { get { throw new NotSupportedException(); } }
        public SelfUpdateSnapshot Snapshot { get { throw new NotSupportedException(); } }
        public string ManualDownloadUrl { get { throw new NotSupportedException(); } }
        public void Pause() { throw new NotSupportedException(); }
        public void Later() { throw new NotSupportedException(); }
        public Task RetryAsync() { throw new NotSupportedException(); }
    }
}
