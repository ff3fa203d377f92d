/*
 * Sends one party action to the matchmaking server, after a fresh read confirms that the party,
 * the zone and the optional target are unchanged, and then reads again to settle the result.
 * Failures either push back the invite cooldown, record a per-target block expiry, or are noted. A
 * write whose outcome is unknown leaves the session uncertain and invalidates the zone feeds.
 * Plain data classes hold the party, its members and its offers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using SystemColor = System.Drawing.Color;
using SystemPoint = System.Drawing.Point;
using SystemSize = System.Drawing.Size;
using WpfUserControl = System.Windows.Controls.UserControl;
using WindowsFormsScrollBar = System.Windows.Forms.VScrollBar;

using QRCoder;

namespace SelreRa {
    public sealed partial class FixedLobbySession : IDisposable {
            /// <summary>
            /// The exception is always rethrown. A 429 invite cooldown only moves
            /// InviteAvailableUtc later: a 30-second retry sets it to now plus 30s unless it is
            /// already later. A block cooldown first drops expired entries, then stores the
            /// target's expiry.
            /// </summary>
            public async Task<bool> PartyCommandAsync(string action, string target = null, string offerId = null, Func<bool> targetIsCurrent = null)
            {
                if (!CanPartyAction(action, target, offerId)) return false;
                // Captured before the write so the check after Read can spot a party or zone
                // switch in between.
                var expectedPartyId = Party.Id; var expectedZone = client.Zone;
                BeginWrite(false);
                try
                {
                    await Read();
                    // Returning false here sends nothing; finally still clears Busy.
                    if (!PartyActionAllowed(action, target, offerId) || Party.Id != expectedPartyId || client.Zone != expectedZone || (targetIsCurrent != null && !targetIsCurrent())) return false;
                    var extra=new Dictionary<string,object>();
                    if(target!=null)extra["playerId"]=target;
                    if(offerId!=null)extra["invitationId"]=offerId;
                    InvalidateZoneFeeds();
                    await client.PartyAsync(action,extra,lifetime.Token);
                    // Set as soon as the request succeeds, so a failing follow-up Read leaves the
                    // state marked uncertain.
                    Uncertain=true; 
                    await Read();
                    if(!PartyInboxOnly &&Room!=null&&!GameControlsMatch)ownRoomId=Room.Summary.Id;
                    Uncertain=false;return true;
                } catch(MatcherRequestException ex) { var uncertain=Uncertain||ex.Status==401||ex.Status==409; if(ex.Status==429 && ex.Code=="PARTY_INVITE_COOLDOWN" && ex.RetryAfterSeconds>0 && Party!=null) { var until=PartyNowUtc.AddSeconds(ex.RetryAfterSeconds); if(!Party.InviteAvailableUtc.HasValue || Party.InviteAvailableUtc.Value<until)Party.InviteAvailableUtc=until; } else if(action=="invite" && ex.Status==429 && ex.Code=="PARTY_INVITE_BLOCK_COOLDOWN" && ex.RetryAfterSeconds>0) { var now=PartyNowUtc; foreach(var stale in blockedInvites.Where(pair=>pair.Value<=now).Select(pair=>pair.Key).ToArray())blockedInvites.Remove(stale); blockedInvites[target]=now.AddSeconds(ex.RetryAfterSeconds); } else NoteFailure(ex,null,false); Uncertain|=uncertain||ex.WriteOutcomeUnknown;if(Uncertain)InvalidateZoneFeeds();throw; } finally { Busy = false; } }
    }

    public sealed class FixedPartyMember { public string Id,Name;public bool Online; }
    public sealed class FixedPartyOffer { public string Id,PlayerId,Name;public DateTime ExpiresUtc; }
    /// <summary>
    /// Within this code, InviteAvailableUtc is only ever raised, never lowered, by the cooldown
    /// handler.
    /// </summary>
    public sealed class FixedParty { public string Id,LeaderId,LobbyKey;public FixedPartyMember[]Members;public FixedPartyOffer Invitation;public FixedPartyOffer[]Applications;public DateTime? InviteAvailableUtc;public int InviteBlockMinutes; }
}
