/*
 * One entry of the lobby mailbox: the platform announcement (which carries its version) or a
 * notice from the snapshot. Unread drives the list's marker and the mark-read actions.
 */
namespace SelreRa
{
    internal sealed class MailboxEntry
    {
        internal string Id, Title, Body;
        internal bool Unread;
        internal int? AnnouncementVersion;
    }
}
