/*
 * Plain data classes for the lobby party: the party, its members and its offers, as
 * FixedLobbyProtocol.ParseParty reads them from the matcher's party view.
 */
using System;

namespace SelreRa {
    public sealed class FixedPartyMember { public string Id,Name;public bool Online; }
    public sealed class FixedPartyOffer { public string Id,PlayerId,Name;public DateTime ExpiresUtc; }
    /// <summary>
    /// Within this code, InviteAvailableUtc is only ever raised, never lowered, by the cooldown
    /// handler.
    /// </summary>
    public sealed class FixedParty { public string Id,LeaderId,LobbyKey;public FixedPartyMember[]Members;public FixedPartyOffer Invitation;public FixedPartyOffer[]Applications;public DateTime? InviteAvailableUtc;public int InviteBlockMinutes; }
}
