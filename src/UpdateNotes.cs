/*
 * One language's release notes: a title and a Markdown body (UpdateMarkdown renders it).
 */
namespace SelreRa
{
    public sealed class UpdateNotes
    {
        public string Title, Body;
    }
}
