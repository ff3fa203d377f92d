/*
 * One row of the lobby mailbox: the platform announcement (which carries its version) or a
 * matcher notice, with its read state.
 */
namespace SelreRa {
    public sealed class MailboxEntry {
        public string Id, Title, Body;
        public bool Unread;
        public int? AnnouncementVersion;
    }
}
