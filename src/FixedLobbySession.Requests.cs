/*
 * Sends room commands, chat and connection-test requests for the lobby session. RoomRequestAsync
 * retries a command once after a 401 by checking identity and re-authenticating.
 * ExecuteWithPartyGatewayRecoveryAsync<T> wraps a send: on PARTY_GATEWAY_REQUIRED it leaves the
 * party once, then retries the send. Chat and connection tests open a write with BeginWrite and
 * always clear Busy in finally, refreshing state with Read on success.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace SelreRa {
public sealed partial class FixedLobbySession:IDisposable{
    /// <summary>
    /// Returns true only when a command other than start or ready has its reply applied directly;
    /// otherwise it re-reads the lobby and returns false.
    /// </summary>
    async Task<bool> FinishRoomCommand(FixedLobbyRoom target,string command,IDictionary<string,object> body,MatcherReply reply,string[] partyMembers){
        if(command!="start"&&command!="ready"){
            await CheckIdentity();
            if(ApplyOpenRoomReply(target,command,body,reply,partyMembers))return true;
        }
        await Read();
        return false;
    }
    async Task<T> ExecuteWithPartyGatewayRecoveryAsync<T>(Func<Task<T>> send,string context){
        try{return await send();}
        catch(MatcherRequestException x){
            // Self-leave runs only for PARTY_GATEWAY_REQUIRED when no Party is known, no Steam
            // party session is verified and the client lacks Steam party login; every other error
            // propagates unchanged.
            if(x.Code!="PARTY_GATEWAY_REQUIRED"||Party!=null||steamPartySessionVerified||client.SupportsSteamPartyLogin)throw;
        }
        Log.Info("lobby","party_gateway_self_leave","Attempting single self-leave after PARTY_GATEWAY_REQUIRED during "+context+".");
        try{
            bool leaveIdentityRefreshed=false;
            try{await client.PartyAsync("leave",new Dictionary<string,object>(),lifetime.Token);}
            catch(MatcherRequestException x){if(x.Status!=401)throw;leaveIdentityRefreshed=true;}
            // A 401 on the first leave triggers identity check, re-authentication and one more
            // leave; a failure there reaches the outer catch.
            if(leaveIdentityRefreshed){await CheckIdentity();await Authenticate();await client.PartyAsync("leave",new Dictionary<string,object>(),lifetime.Token);}
            InvalidateZoneFeeds();
        }
        catch(MatcherRequestException x){
            Log.Info("lobby","party_gateway_self_leave_failed",x.Code);
            throw new InvalidOperationException(L.T("检测到账号仍在游廊组队中，请先在游戏内退出队伍，或等待 30 秒后重试。"),x);
        }
        // The send is retried exactly once; a repeated gateway demand becomes the user-facing
        // message.
        try{return await send();}catch(MatcherRequestException x){if(x.Code=="PARTY_GATEWAY_REQUIRED")throw new InvalidOperationException(L.T("检测到账号仍在游廊组队中，请先在游戏内退出队伍，或等待 30 秒后重试。"),x);throw;}
    }
    async Task<MatcherReply> RoomRequestAsync(int number,string command,IDictionary<string,object> body){
        InvalidateZoneFeeds();
        bool roomIdentityRefreshed=false;MatcherReply response=null;
        try{response=await client.RoomCommandAsync(number,command,body,lifetime.Token);}
        catch(MatcherRequestException x){if(x.Status!=401)throw;roomIdentityRefreshed=true;}
        if(!roomIdentityRefreshed)return response;
        await CheckIdentity();
        // hadTeam is read before Authenticate runs.
        bool hadTeam=steamPartySessionVerified||HasTeam;
        await Authenticate();
        // A join that hit a 401 while a team existed is not resent; the lobby is refreshed with
        // Uncertain set, then the caller gets an error.
        if(command=="join"&&hadTeam){
            Uncertain=true;await Read();Uncertain=false;
            throw new InvalidOperationException(L.T("暂时无法加入此房间，请刷新后重试。"));
        }
        return await client.RoomCommandAsync(number,command,body,lifetime.Token);
    }
    public async Task SendChatAsync(string text){
        if(!CanSendChat)throw new InvalidOperationException("Lobby chat is not writable");
        text=CleanChat(text);
        if(ChatLength(text)<1||ChatLength(text)>100)throw new ArgumentException("Invalid lobby chat");
        while(chatTimes.Count>0&&clock.Elapsed.TotalSeconds-chatTimes.Peek()>=10)chatTimes.Dequeue();
        double timestamp=clock.Elapsed.TotalSeconds;
        // chatUntil is one second after this send, or 10 seconds after the oldest send once five
        // are in the window: sends at 5, 6, 7, 8 and 12 give max(13, 15) = 15.
        chatTimes.Enqueue(timestamp);chatUntil=Math.Max(timestamp+1,chatTimes.Count>=5?chatTimes.Peek()+10:0);
        BeginWrite(false);
        try{
            await CheckIdentity();await client.ChatAsync(text,lifetime.Token);
            ChatSent++;if(ChatCountChanged!=null)ChatCountChanged();await Read();
        }
        catch(MatcherRequestException x){NoteFailure(x,null,true);throw;}
        finally{Busy=false;}
    }
    public async Task StartConnectionTestAsync(){
        if(!CanStartConnectionTest)return;
        bool submitted=false;BeginWrite(false);
        try{
            await CheckIdentity();
            MatcherReply response=await client.StartConnectionTestAsync(lifetime.Token);
            // Once the server accepted the request, any later failure sets Uncertain, because the
            // test may already be running.
            submitted=true;
            await CheckIdentity();
            requestedConnectionTest=FixedLobbyProtocol.ConnectionTestIdentity(response);await Read();
        }catch(MatcherRequestException x){NoteFailure(x,null,false);Uncertain|=submitted;throw;}
        catch{Uncertain|=submitted;throw;}
        finally{Busy=false;}
    }
}
}
