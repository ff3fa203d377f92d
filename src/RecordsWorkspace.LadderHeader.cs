/*
 * Builds and refreshes the ladder header and its status captions, loads public Steam avatars onto
 * borders, and docks the party lobby surface and its layers into this grid. The state they share
 * includes identity, disconnectedIdentity, epoch, the selection and lifetime cancellation sources,
 * pendingAvatars and lobbySurface. BuildLadderSeasonChoices ends by
 * calling UpdateLadderSeasonChoices, which always ends in UpdateLadderSeasonStatus. Avatar loads
 * check epoch, the selected client and the border's current binding after every await, so that
 * stale images are dropped. AttachLobbySurface always detaches the previous surface before it adds
 * the new surface's layers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
namespace SelreRa
{
    internal sealed partial class RecordsWorkspace : Grid {
        /// <summary>
        /// Builds the whole ladder header once: board tabs, a three-column row (seasons, search,
        /// actions) and a caption. Each board tab captures its own local copy of the key, so every
        /// click selects its own board rather than the last one in the loop.
        /// </summary>
        void BuildLadderSeasonChoices(){var boardTabs=new StackPanel{Orientation=Orientation.Horizontal}; ladderBoardChoices=new WrapPanel();
            for(int i=0;i<BoardKeys.Length;i++){string board=BoardKeys[i]; ladderBoardChoices.Children.Add(CompetitiveTab(BoardLabels[i],()=>SelectLadderBoardAsync(board),board==ladderBoard));}
            boardTabs.Children.Add(ladderBoardChoices);
            dataHeader.Children.Add(new Border{Child=boardTabs,BorderBrush=B("#0BFFFFFF"),BorderThickness=new Thickness(0,0,0,1)});
            // The columns are auto, star and auto: the season buttons sit left, the search box
            // stretches in the middle, and the action buttons sit right.
            var divider=new Grid{Margin=new Thickness(0,9,0,9)}; divider.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto}); divider.ColumnDefinitions.Add(new ColumnDefinition()); divider.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            ladderSeasonChoices=new WrapPanel{Orientation=Orientation.Horizontal,VerticalAlignment=System.Windows.VerticalAlignment.Center}; AutomationProperties.SetName(ladderSeasonChoices,L.T("选择赛季")); divider.Children.Add(ladderSeasonChoices);
            // In DesignationStat mode a static badge takes the place of the season buttons, which
            // the next line collapses.
            if(DesignationStat){var history=new Border{Child=T(L.T("历史累计"),12,LadderQuiet,false),Padding=new Thickness(7,4,7,4),Background=B("#0BFFFFFF"),CornerRadius=new CornerRadius(4),VerticalAlignment=System.Windows.VerticalAlignment.Center};divider.Children.Add(history);}
            ladderSeasonChoices.Visibility=DesignationStat?Visibility.Collapsed:Visibility.Visible;
            ladderSeasonCaption=T("",12,LadderQuiet,false); ladderSeasonCaption.TextWrapping=TextWrapping.Wrap; ladderSeasonCaption.Visibility=Visibility.Collapsed; var searchHost=new Grid{MaxWidth=450,MinWidth=130,Margin=new Thickness(12,0,8,0),HorizontalAlignment=System.Windows.HorizontalAlignment.Stretch};
            // The 30 left and 28 right padding leave room for the overlaid icon and clear button.
            // The text is restored from ladderSearchValue, so rebuilding the header keeps the
            // current filter.
            ladderSearch=new TextBox{Style=ElectronDesktopTheme.Style("Input"),Height=36,MinHeight=36,Padding=new Thickness(30,5,28,5),MaxLength=128,Text=ladderSearchValue}; ladderSearch.ToolTip=L.T("昵称或玩家 ID"); AutomationProperties.SetName(ladderSearch,L.T("搜索已加载玩家")); ladderSearch.ContextMenu=LauncherGlyphs.EditMenu(ladderSearch); searchHost.Children.Add(ladderSearch);
            // The hint is not hit-testable, so clicks fall through to the text box. It shows only
            // while the text is empty.
            var searchHint=T(L.T("昵称或玩家 ID"),13,LadderQuiet,false);searchHint.Margin=new Thickness(32,0,28,0);searchHint.IsHitTestVisible=false;searchHint.Visibility=ladderSearch.Text.Length==0?Visibility.Visible:Visibility.Collapsed;searchHost.Children.Add(searchHint);
            var searchIcon=LauncherGlyphs.Create("search",16,LadderQuiet);searchIcon.HorizontalAlignment=System.Windows.HorizontalAlignment.Left;searchIcon.Margin=new Thickness(10,0,0,0);searchIcon.IsHitTestVisible=false;searchHost.Children.Add(searchIcon);
            // Clearing the text fires TextChanged, and that handler does the re-filtering. The
            // delegate returns a completed task because CompetitiveAction takes a task-returning
            // action.
            var clearSearch=CompetitiveAction("清除筛选",()=>{ladderSearch.Clear();ladderSearch.Focus();return Task.FromResult(false);});clearSearch.Content=LauncherGlyphs.Create("close",12,LadderQuiet);clearSearch.Width=26;clearSearch.MinHeight=clearSearch.Height=26;clearSearch.Padding=new Thickness(5);clearSearch.BorderThickness=new Thickness(0);clearSearch.Background=Brushes.Transparent;clearSearch.HorizontalAlignment=System.Windows.HorizontalAlignment.Right;searchHost.Children.Add(clearSearch);
            // Every edit stores the text, toggles the hint, re-filters the rows and scrolls back
            // to the top, so results are never shown from an old scroll offset.
            ladderSearch.TextChanged+=(sender,e)=>{ladderSearchValue=ladderSearch.Text;searchHint.Visibility=ladderSearchValue.Length==0?Visibility.Visible:Visibility.Collapsed;UpdateDesktopLadderRows(true);reportScroll.ScrollToTop();};
            // Escape clears the filter and is marked handled so it goes no further.
            ladderSearch.PreviewKeyDown+=(sender,e)=>{if(e.Key==System.Windows.Input.Key.Escape){ladderSearch.Clear();e.Handled=true;}};
            Grid.SetColumn(searchHost,1);divider.Children.Add(searchHost);
            // Jump-to-top clears any filter first, so index 0 is the top of the full ladder and
            // not the first match.
            var actions=new StackPanel{Orientation=Orientation.Horizontal}; var top=CompetitiveAction("回到榜首",()=>{if(ladderSearch.Text.Length>0)ladderSearch.Clear();FocusLadderIndex(0);return Task.FromResult(false);},"up");top.Width=36;top.Content=LauncherGlyphs.Create("up",16,LadderQuiet);actions.Children.Add(top); ladderLocate=CompetitiveAction("找本人",FindOwnLadderRowAsync,"locate"); actions.Children.Add(ladderLocate);
            if (ladderBoard == "score") {
                // The button is declared as null first so the lambda can capture it and pass the
                // button itself to ShowLadderSummaryAsync.
                Button personal = null;
                personal = CompetitiveAction("当前赛季概览", () => OpenLadderPanelAsync(personal));
                personal.Content = LauncherGlyphs.Create("user", 17, LadderQuiet);
                personal.Width = 36;
                // Checked only when the header is built. It is true in demo mode or when the
                // current identity can query.
                personal.IsEnabled = demo || (identity != null && identity.QueryReady);
                actions.Children.Add(personal);
                Button about = null;
                about = CompetitiveAction("榜单说明", () => { ShowLadderExplanation(about); return Task.FromResult(false); });
                about.Content = LauncherGlyphs.Create("info", 17, LadderQuiet);
                about.Width = 36;
                actions.Children.Add(about);
            }
            // Adds the refresh button and the rows to dataHeader in order: tab strip, divider row,
            // caption. The final call fills in the season buttons.
            ladderRefresh=LadderReadAction(false); ladderRefresh.Style=ElectronDesktopTheme.Style("Button"); ladderRefresh.MinHeight=ladderRefresh.Height=36; ladderRefresh.Padding=new Thickness(10,4,10,4);actions.Children.Add(ladderRefresh); Grid.SetColumn(actions,2);divider.Children.Add(actions); dataHeader.Children.Add(divider); dataHeader.Children.Add(ladderSeasonCaption); UpdateLadderSeasonChoices();}
        /// <summary>
        /// Rebuilds the buttons only when the ordered list of season codes differs from the
        /// buttons' Tag values. For example, codes [a,b] against tags [a,b] only restyles them,
        /// while [b,a] rebuilds them. Every pass then restyles all buttons: ONGOING and FINAL map
        /// to their own labels and any other status counts as settling. Returns early if the header
        /// has not been built yet.
        /// </summary>
        void UpdateLadderSeasonChoices(){if(ladderSeasonChoices==null)return; var codes=ladderSeasons.Select(s=>V(s,"code")).ToArray(); var existing=ladderSeasonChoices.Children.OfType<Button>().Select(b=>(string)b.Tag); if(!existing.SequenceEqual(codes)){ladderSeasonChoices.Children.Clear();foreach(var code in codes){var code2=code;var button=CompetitiveAction("选择赛季",()=>SelectLadderSeasonAsync(code2));button.Tag=code2;button.MinHeight=button.Height=32;button.Padding=new Thickness(9,4,9,4);button.Margin=new Thickness(0,0,4,0);ladderSeasonChoices.Children.Add(button);}}foreach(Button button in ladderSeasonChoices.Children){var s=ladderSeasons.First(x=>V(x,"code")==(string)button.Tag);bool current=(string)button.Tag==ladderSeasonCode;string label=V(s,"name")+"  "+L.T(V(s,"status")=="ONGOING"?"进行中":V(s,"status")=="FINAL"?"已结算":"结算中");button.Content=label;button.Background=current?B("#18DFBF80"):Brushes.Transparent;button.Foreground=current?LadderGold:Ink;button.FontWeight=current?FontWeights.SemiBold:FontWeights.Normal;button.BorderThickness=new Thickness(current?1:0);button.BorderBrush=B("#60DFBF80");AutomationProperties.SetName(button,label+(current?" · "+L.T("已选择"):""));string seasonStatus=V(s,"status");button.ToolTip=L.T(seasonStatus=="ONGOING"?"进行中":seasonStatus=="FINAL"?"最终排名":"结算中");}
            UpdateLadderSeasonStatus();}
        /// <summary>
        /// The caption shows on a load failure, before the seasons have loaded, or when season mode
        /// has no season selected.
        /// </summary>
        void UpdateLadderSeasonStatus(){if(ladderSeasonCaption==null)return;ladderSeasonCaption.Visibility=ladderFailure!=null||!ladderSeasonsLoaded||(!DesignationStat&&ladderSeason==null)?Visibility.Visible:Visibility.Collapsed;
            // The cumulative-stat branch has no per-season state. The table frame needs more than
            // three visible rows when unfiltered but only one when filtering, so 3 unfiltered rows
            // hide it and 4 show it. The identity note stays hidden, and the method returns before
            // the season branch runs.
            if(DesignationStat){ladderSeasonCaption.Text=L.T(DesignationStat?"历史累计":"公开积分榜");if(ladderDescription!=null)ladderDescription.Text=DesignationStat?ValueLabel:L.T("按积分排序");ladderEmpty.Text=L.T(ladderLoaded?"暂无公开数据":"正在查询…");ladderEmpty.Visibility=ladderData.Count==0?Visibility.Visible:Visibility.Collapsed;ladderPodiumScene.Visibility=!ladderFiltering&&ladderData.Count>0?Visibility.Visible:Visibility.Collapsed;ladderTableFrame.Visibility=ladderVisible.Count>(ladderFiltering?0:3)?Visibility.Visible:Visibility.Collapsed;ladderFooter.Visibility=Visibility.Visible;ladderIdentityNote.Visibility=Visibility.Collapsed;return;}
            // Season branch. The caption reports loading, failure, no season, or the season name
            // with its status. The empty note shows when the ladder loaded with no rows, or while
            // it is still busy loading. The identity note shows only when the loaded ladder has
            // rows.
            bool empty=ladderLoaded&&ladderData.Count==0;var seasonStatus=ladderSeason==null?null:V(ladderSeason,"status");ladderSeasonCaption.Text=!ladderSeasonsLoaded?L.T(ladderFailure==null?"正在读取赛季…":"赛季读取失败，请刷新重试。"):ladderSeason==null?L.T("赛季数据尚未公布"):V(ladderSeason,"name")+" · "+L.T(seasonStatus=="ONGOING"?"进行中":seasonStatus=="FINAL"?"最终排名":"结算中");if(ladderDescription!=null)ladderDescription.Text=SeasonStat?ValueLabel:L.T(seasonStatus=="FINAL"?"按赛季最终名次排序":"按赛季积分排序");ladderEmpty.Text=L.T(ladderLoaded?(SeasonStat&&seasonStatus!="SETTLING"?"暂无公开数据":"数据结算中，等待公布"):(ladderBusy?"正在读取赛季榜单…":""));ladderEmpty.Visibility=(empty||(!ladderLoaded&&ladderBusy))?Visibility.Visible:Visibility.Collapsed;ladderPodiumScene.Visibility=!ladderFiltering&&ladderData.Count>0?Visibility.Visible:Visibility.Collapsed;ladderTableFrame.Visibility=ladderVisible.Count>(ladderFiltering?0:3)?Visibility.Visible:Visibility.Collapsed;ladderFooter.Visibility=Visibility.Visible;ladderIdentityNote.Visibility=ladderLoaded&&!empty?Visibility.Visible:Visibility.Collapsed;}
        /// <summary>
        /// Prefers a valid explicit steamId, then one derived from the row's other id. Only when
        /// both fail, and the row's playerId equals ownPlayerId with a query-ready identity, does
        /// it fall back to the signed-in SteamId. Returns null in demo mode or for a null row.
        /// </summary>
        string LadderSteamId(IDictionary<string,object> player){if(demo||player==null)return null;string steam=PublicSteamAvatars.ValidSteamId(Get(player,"steamId"))??PublicSteamAvatars.FromDotaId(Get(player,"dotaId"));if(steam==null&&identity!=null&&identity.QueryReady&&ownPlayerId.HasValue&&Int(Get(player,"playerId"))==ownPlayerId.Value)steam=identity.SteamId;return steam;}
        /// <summary>
        /// The selected client and the epoch are captured here so the load can later tell that it
        /// is stale. Page-scoped avatars are cancelled with the selection; the others live as long
        /// as the lifetime token. Any earlier binding on the same border is cancelled and its
        /// handlers removed, so each border has at most one binding.
        /// </summary>
        void AttachPublicAvatar(Border target,string steamId,bool pageScoped){if(demo||PublicSteamAvatars.ValidSteamId(steamId)==null)return;string client=selected();int revision=epoch;CancellationToken parent=pageScoped?selection.Token:lifetime.Token;var old=target.GetValue(AvatarBindingProperty) as AvatarBinding;if(old!=null){old.Cancel();target.Loaded-=old.Loaded;target.Unloaded-=old.Unloaded;}
            // start does nothing if it already ran, if the parent was cancelled, after shutdown,
            // or if another binding has replaced this one. The linked token ends the request when
            // either the parent or the binding is cancelled. pendingAvatars records that a load is
            // in flight, and the load runs without being awaited.
            AvatarBinding binding=new AvatarBinding();target.SetValue(AvatarBindingProperty,binding);Action start=()=>{if(binding.Request!=null||parent.IsCancellationRequested||stopped||!ReferenceEquals(target.GetValue(AvatarBindingProperty),binding))return;binding.Request=CancellationTokenSource.CreateLinkedTokenSource(parent);pendingAvatars[target]=binding.Request.Token;LoadPublicAvatarAsync(target,steamId,client,revision,pageScoped,binding,binding.Request.Token);};
            // Unloading cancels the request and drops the pending entry. A border that is already
            // loaded starts at once; otherwise it waits for its Loaded event.
            binding.Loaded=(sender,e)=>start();binding.Unloaded=(sender,e)=>{binding.Cancel();pendingAvatars.Remove(target);};target.Loaded+=binding.Loaded;target.Unloaded+=binding.Unloaded;if(target.IsLoaded)start();}
        /// <summary>
        /// The key is empty in demo mode or without a query-ready identity. With the same key it
        /// skips only when there is no key, an image is already shown, or a load is pending. So a
        /// load cancelled by unloading gets re-attached with the placeholder glyph reset.
        /// </summary>
        void UpdateAccountPortrait(){if(accountPortrait==null)return;string key=demo||identity==null||!identity.QueryReady?"":identity.SessionKey;if(accountPortraitKey==key&&(key.Length==0||accountPortrait.Background is ImageBrush||pendingAvatars.ContainsKey(accountPortrait)))return;accountPortraitKey=key;accountPortrait.Background=B("#35424C");accountPortrait.Child=LauncherGlyphs.Create("steam",20,Ink);if(key.Length>0)AttachPublicAvatar(accountPortrait,identity.SteamId,false);}
        /// <summary>
        /// Safe to call repeatedly, because the field is nulled after disposal.
        /// </summary>
        void DisposeBrowserReturn(){if(browserReturn!=null)browserReturn.Dispose();browserReturn=null;}
        /// <summary>
        /// Drops the identity and redraws the body. A WorkspaceQueryException with status 401 or
        /// 403 counts as a need to sign in again; any other error counts as a connection failure.
        /// </summary>
        void ShowWebConnectionFailure(Exception error){identity=null;UpdateAccountEntry();ResetBody(false);var remote=error as WorkspaceQueryException;bool reauth=remote!=null&&(remote.Status==401||remote.Status==403);
            content.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;content.MaxWidth=560;StackPanel panel=new StackPanel{Margin=new Thickness(20,64,20,32)};
            panel.Children.Add(T(L.T(reauth?"请重新登录 Steam 网页账号":"网页账号暂时无法连接"),26,Ink,true));TextBlock help=T(L.T("网页账号用于查询；启动游戏仍使用本机 Steam 账号。"),15,Muted,false);help.TextWrapping=TextWrapping.Wrap;help.Margin=new Thickness(0,16,0,20);panel.Children.Add(help);
            // Retry is offered only for connection failures, because retrying an expired sign-in
            // would fail the same way.
            if(!reauth)panel.Children.Add(Action("重新连接查询账号",RetryAccountAsync));panel.Children.Add(Action("通过 Steam 网页登录",LoginSteamWebAsync));panel.Children.Add(Action("退出网页登录，使用本机账号",UseLocalQueryAccountAsync));
            content.Children.Add(panel);status.Text=L.T(reauth?"请重新登录 Steam 网页账号":"网页账号暂时无法连接");}



        bool LobbyVisible { get { return lobbySurface != null && lobbySurface.Visibility == Visibility.Visible; } }

        /// <summary>
        /// Docks the drawer as its own column only when the window is at least 1440 wide. For
        /// example, at 1600 with a 360-wide drawer the party column is 360 and there is no
        /// backdrop. At 1200 the drawer overlays column 1 behind a backdrop.
        /// </summary>
        void ArrangeShellParty() {
            bool immersive = lobbySurface != null && lobbySurface.socialDrawer.IsVisible && ActualWidth >= FixedLobbySurface.PartyDockBreakpoint;
            bool party = lobbySurface != null && lobbySurface.socialDrawer.IsVisible;
            double reserve = party ? lobbySurface.socialDrawer.Width : 0;
            partyColumn.Width = new GridLength(immersive ? reserve : 0);
            if (headerWindowActions != null) {
                // Reserves the part of the drawer width that the window buttons do not already
                // cover, never below zero. For example, 360 − 140 gives 220.
                headerPartyReserve.Width = Math.Max(0, reserve - headerWindowActions.ActualWidth);
                // With the drawer open and under 800 pixels left over (for example 1100 − 360 =
                // 740), the account entry shrinks to 120.
                accountEntry.MaxWidth = party && ActualWidth - reserve < 800 ? 120 : 188;
            }
            if (lobbySurface != null) {
                Grid.SetColumn(lobbySurface.socialDrawer, immersive ? 2 : 1);
                lobbySurface.socialBackdrop.Visibility = lobbySurface.socialDrawer.IsVisible && !immersive ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        void PartySessionAvailabilityChanged(object sender, DependencyPropertyChangedEventArgs args) {
            // While the lobby is closed, the party command slot goes back to the open-party
            // control.
            if (lobbySurface != null && lobbySurface.IsClosed && openPartySession != null) partyCommandHost.Content = openPartySession;
        }

        void PartyDrawerVisibilityChanged(object sender, DependencyPropertyChangedEventArgs args) {
            ArrangeShellParty();
            Adapt();
        }

        /// <summary>
        /// An element can have only one panel parent, so it is unhooked first. Layers cover rows 1
        /// to 3, and full-workspace layers also span column 2.
        /// </summary>
        void AddLobbyLayer(FrameworkElement element, int z, bool fullWorkspace) {
            if (element.Parent is Panel from) from.Children.Remove(element);
            Grid.SetRow(element, 1); Grid.SetRowSpan(element, 3);
            Grid.SetColumn(element, 1); Grid.SetColumnSpan(element, fullWorkspace ? 2 : 1);
            System.Windows.Controls.Panel.SetZIndex(element, z); Children.Add(element);
        }


        /// <summary>
        /// Undoes AttachLobbySurface: handlers are removed and layers pulled out before disposal,
        /// and the command slot returns to the open-party control. Attach passes false so that the
        /// mailbox refreshes only once, at the end of the attach.
        /// </summary>
        void DetachLobbySurface(bool refreshMessages = true) {
            if (lobbySurface == null) return;
            RemoveStoreFromShell();
            lobbySurface.socialDrawer.IsVisibleChanged -= PartyDrawerVisibilityChanged;
            lobbySurface.socialToggle.IsEnabledChanged -= PartySessionAvailabilityChanged;
            partyCommandHost.Content = openPartySession;
            lobbySurface.SuppressPartyInviteNotice = null;
            Children.Remove(lobbySurface.PartyInviteNotice);
            Children.Remove(lobbySurface.socialBackdrop);
            Children.Remove(lobbySurface.socialDrawer);
            Children.Remove(lobbySurface.PartyDialog);
            Children.Remove(lobbyCriticalLayer);
            Children.Remove(lobbySurface);
            lobbyHeader.Content = null;
            lobbyHeader.Visibility = Visibility.Collapsed;
            lobbySurface.Dispose();
            lobbySurface = null;
            if (libraryController != null) libraryController.SetShellLobby(null);
            lobbyCriticalLayer = null;
            ArrangeShellParty();
            if (refreshMessages) RefreshMailboxBinding();
        }

        /// <summary>
        /// Re-attaching the same surface does nothing. The surface spans every row from 0, and its
        /// heading is inset by the first row's height.
        /// </summary>
        void AttachLobbySurface(FixedLobbySurface surface) {
            if (lobbySurface == surface) return;
            DetachLobbySurface(false);
            lobbySurface = surface;
            if (libraryController != null) libraryController.SetShellLobby(surface);
            surface.Visibility = Visibility.Collapsed;
            AddLobbyLayer(surface, 8, false);
            Grid.SetRow(surface, 0); Grid.SetRowSpan(surface, RowDefinitions.Count);
            surface.InsetShellHeading(RowDefinitions[0].Height.Value);
            // The toggle is moved out of its previous panel before it is placed in the command
            // slot.
            if (surface.socialToggle.Parent is Panel previous) previous.Children.Remove(surface.socialToggle);
            partyCommandHost.Content = surface.socialToggle;
            // Invite notices are held back while the account menu is open or any visible layer
            // sits above z 23, the critical layer.
            surface.SuppressPartyInviteNotice = () => accountMenuHost != null || Children.OfType<FrameworkElement>().Any(layer => layer.IsVisible && System.Windows.Controls.Panel.GetZIndex(layer) > 23);
            // Z order from here: notice 19, backdrop 20, drawer 21, dialog 22, critical
            // layer 23. Only the dialog and critical layer span the full workspace.
            AddLobbyLayer(surface.PartyInviteNotice, 19, false);
            AddLobbyLayer(surface.socialBackdrop, 20, false);
            AddLobbyLayer(surface.socialDrawer, 21, false);
            AddLobbyLayer(surface.PartyDialog, 22, true);
            lobbyCriticalLayer = surface.ShellCriticalLayer();
            AddLobbyLayer(lobbyCriticalLayer, 23, true);
            surface.socialDrawer.IsVisibleChanged += PartyDrawerVisibilityChanged;
            surface.socialToggle.IsEnabledChanged += PartySessionAvailabilityChanged;
            ArrangeShellParty();
            RefreshMailboxBinding();
        }

        internal void ShowPartySocial(FixedLobbySurface surface) {
            // Attaching first makes sure the drawer is inside this grid before it opens.
            AttachLobbySurface(surface);
            surface.OpenShellParty();
        }

        internal void ShowLobby(FixedLobbySurface surface) {
            CloseStorePage();
            // Closes the store and support views and enters the lobby before attaching it. Showing
            // the lobby clears disconnectedIdentity.
            CloseSupport(false); HideLauncher(); surface.EnterLobby(); disconnectedIdentity = null; AttachLobbySurface(surface);
            // The toolbar is assigned only when it changed, then the lobby replaces the body, the
            // footer and the resume cover.
            var bar = surface.ShellToolbar(); if (!ReferenceEquals(lobbyHeader.Content, bar)) lobbyHeader.Content = bar; lobbyHeader.Visibility = Visibility.Visible;
            surface.Visibility = Visibility.Visible; body.Visibility = Visibility.Collapsed; queryFooter.Visibility = Visibility.Collapsed; resumeCover.Visibility = Visibility.Collapsed;
            SyncNavigationStyle();
        }
    }
}
