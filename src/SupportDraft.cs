/*
 * The problem description and contact the player is writing for a diagnostic upload, kept by the
 * main window so the support views share one draft.
 */
namespace SelreRa
{
    public sealed class SupportDraft
    {
        public string Description = "", Contact = "";
    }
}
