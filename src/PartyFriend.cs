/*
 * A Steam friend offered in the party drawer: the Dota player id used for invitations, the 64-bit
 * Steam ID for profile pages and avatars, and the display name.
 */
namespace SelreRa
{
    internal sealed class PartyFriend
    {
        internal string Id, SteamId, Name;
    }
}
