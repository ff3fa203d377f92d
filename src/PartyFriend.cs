/*
 * A Steam friend shown in the party drawer: the player id the party commands take, the name and
 * the 64-bit Steam id the profile opens.
 */
namespace SelreRa {
    public sealed class PartyFriend {
        public string Id, Name, SteamId;
    }
}
