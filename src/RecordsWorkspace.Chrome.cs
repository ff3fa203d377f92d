/*
 * Builds the workspace's chrome: a header dock with the account entry, party host and window
 * buttons, a left rail of page buttons, and a heading that shares its cell with the lobby header.
 * Every clickable control comes from Action, which disables the button while its task runs,
 * reports progress on the status line and then refreshes the rail and account display. The window
 * buttons and the window menu act on the owning form, whose Resize event closes popups and swaps
 * the maximise glyph. Shared connection state (stopped, resuming, connectionStage, identity)
 * decides what the rail and account entry allow.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Web.Script.Serialization;
using System.Windows.Automation;

namespace SelreRa {
	internal sealed partial class RecordsWorkspace:Grid {
		void BuildHeader() {
			header=new DockPanel{Background=ElectronDesktopTheme.Ground,LastChildFill=true};
			var brand=LauncherGlyphs.RailBrand();
			// With no return callback the brand is shown as is; otherwise it is wrapped in a
			// borderless button that calls returnToLauncher and completes at once. Either way it
			// is fixed at 44×44 and placed in its own Border added straight to this grid, outside
			// the header cell.
			if(returnToLauncher==null)headerBrand=brand;else{var b=Action("返回启动器",new Func<Task>(()=>{returnToLauncher();return Task.FromResult(false);}));b.Content=brand;b.Template=LauncherGlyphs.QuietTemplate();b.Padding=new Thickness(0);b.Background=b.BorderBrush=Brushes.Transparent;b.ToolTip=L.T("返回启动器，保留当前阅读位置");headerBrand=b;}headerBrand.MinWidth=0;headerBrand.Width=headerBrand.Height=44;headerBrand.Margin=new Thickness(0,12,0,0);headerBrand.VerticalAlignment=VerticalAlignment.Top;headerBrand.HorizontalAlignment=HorizontalAlignment.Center;Children.Add(new Border{Background=ElectronDesktopTheme.Navigation,Child=headerBrand});
			var account=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
			accountEntry=Action("账号菜单",new Func<Task>(OpenAccountMenuAsync));accountEntry.Template=LauncherGlyphs.QuietTemplate();accountEntry.MinWidth=accountEntry.MinHeight=0;accountEntry.Height=36;accountEntry.Margin=new Thickness(8,0,8,0);accountEntry.BorderBrush=Brushes.Transparent;accountName=T("",13,ElectronDesktopTheme.Ink,false);accountName.TextTrimming=TextTrimming.CharacterEllipsis;accountName.VerticalAlignment=VerticalAlignment.Center;clientName=T("",11,Muted,false);clientName.Visibility=Visibility.Collapsed;
			var accountContent=new DockPanel();
			accountPortrait=new Border{Width=26,Height=26,CornerRadius=new CornerRadius(7),Background=B("#35424C"),Child=LauncherGlyphs.Create("steam",20,Ink)};
			accountContent.Children.Add(accountPortrait);
			accountChevron=LauncherGlyphs.Create("chevron",10,Muted);accountChevron.Margin=new Thickness(6,0,0,0);DockPanel.SetDock(accountChevron,Dock.Right);accountContent.Children.Add(accountChevron);accountContent.Children.Add(accountName);accountEntry.Content=accountContent;ToolTipService.SetShowOnDisabled(accountEntry,true);account.Children.Add(accountEntry);
			partyCommandHost.Margin=new Thickness(0,0,8,0);account.Children.Add(partyCommandHost);
			headerWindowActions=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
			// The Resize handler closes the account and window menus so they do not float at stale
			// positions. When the form is not maximised it shows the square glyph and the maximise
			// label; otherwise it shows the overlapping restore glyph and the restore label,
			// keeping the tooltip and automation name in step with the icon.
			headerWindowActions.Children.Add(WindowAction("M 1,5 L 11,5","最小化",()=>owner.WindowState=System.Windows.Forms.FormWindowState.Minimized));var maximize=WindowAction("M 2,1 L 11,1 11,10 2,10 Z","最大化",()=>owner.ToggleMaximized());owner.Resize+=delegate{CloseAccountMenu(false);if(windowMenu!=null)windowMenu.IsOpen=false;bool maximized=owner.WindowState!=System.Windows.Forms.FormWindowState.Maximized;((System.Windows.Shapes.Path)maximize.Content).Data=Geometry.Parse(maximized?"M 2,1 L 11,1 11,10 2,10 Z":"M 1,4 L 8,4 8,11 1,11 Z M 4,4 L 4,1 11,1 11,8 8,8");maximize.ToolTip=L.T(maximized?"最大化":"还原窗口");AutomationProperties.SetName(maximize,L.T(maximized?"最大化":"还原窗口"));};headerWindowActions.Children.Add(maximize);headerWindowActions.Children.Add(WindowAction("M 2,1 L 11,10 M 11,1 L 2,10","关闭",()=>owner.Close()));DockPanel.SetDock(headerWindowActions,Dock.Right);header.Children.Add(headerWindowActions);
			// Right-docked children stack inward from the edge in the order they are added, so the
			// order is window buttons, then the party reserve, then the account panel, and the
			// heading fills what remains.
			DockPanel.SetDock(headerPartyReserve,Dock.Right);header.Children.Add(headerPartyReserve);
			DockPanel.SetDock(account,Dock.Right);header.Children.Add(account);
			// The party layout depends on the width of the window buttons, so it is re-arranged
			// whenever they resize.
			headerWindowActions.SizeChanged+=delegate{ArrangeShellParty();};
			destinationRail=new DockPanel{Background=ElectronDesktopTheme.Navigation,LastChildFill=false,Width=DestinationRailWidth};
			Grid.SetRow(destinationRail,1);Grid.SetRowSpan(destinationRail,3);Children.Add(destinationRail);
			destinationList=new StackPanel();
			var names=new[]{"战绩","天梯","统计"};var icons=new[]{"swords","ladder","chart"};
			// Each lambda captures its own copy of the index. The third button reopens whichever
			// statistics page was last used instead of page 2; the others go to their own index.
			for(int index=0;index<navigation.Length;index++){int target=index;navigation[index]=RailAction(names[index],icons[index],()=>SelectPageAsync(target==2?lastStatisticsPage:target));destinationList.Children.Add(navigation[index]);}
			// The player page uses index 4.
			playerNavigation=RailAction("玩家中心","wallet",()=>SelectPageAsync(4));destinationList.Children.Add(playerNavigation);DockPanel.SetDock(destinationList,Dock.Top);destinationRail.Children.Add(destinationList);
			workspaceHeading=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
			brandCaption=T("",18,ElectronDesktopTheme.Ink,true);workspaceHeading.Children.Add(brandCaption);
			gameContext=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(14,0,0,0)};gameContext.Children.Add(LodArt(19));
			var logoBadge=new Border{Width=19,Height=19,CornerRadius=new CornerRadius(3),Background=GameImage("wtf","Icon",36),Visibility=Visibility.Collapsed};gameContext.Children.Add(logoBadge);var gameTitle=T("SelreRa",12,ElectronDesktopTheme.Muted,false);gameTitle.Margin=new Thickness(6,0,0,0);gameContext.Children.Add(gameTitle);
			workspaceHeading.Children.Add(gameContext);
			// The heading and the lobby header overlap in one clipped grid. The header cell spans
			// columns 1–2, leaving column 0 to the brand, and its z-index of 9 draws it above
			// siblings in the same cells.
			var homeTitle=new Grid{ClipToBounds=true};homeTitle.Children.Add(workspaceHeading);homeTitle.Children.Add(lobbyHeader);header.Children.Add(homeTitle);var headerCell=new Border{Child=header};Grid.SetColumn(headerCell,1);Grid.SetColumnSpan(headerCell,2);System.Windows.Controls.Panel.SetZIndex(headerCell,9);Children.Add(headerCell);
			SyncNavigationStyle();
		}
		static Border LodArt(double size) {
			var brush=new ImageBrush(FixedLobbySurface.DesktopAsset("LodIcon",72)){Stretch=Stretch.UniformToFill};
			// A corner radius of 3 is used only at size 19, as in the heading; every other size
			// gets 9.
			return new Border{Width=size,Height=size,CornerRadius=new CornerRadius(size==19?3:9),Background=brush};
		}
		Button RailAction(string label,string icon,Func<Task> action) {var button=Action(label,action);button.Template=LauncherGlyphs.RailTemplate(icon);button.Width=48;button.Height=44;button.MinWidth=button.MinHeight=0;button.Padding=new Thickness(0);button.Margin=new Thickness(0,0,0,6);button.ToolTip=L.T(label);ToolTipService.SetPlacement(button,System.Windows.Controls.Primitives.PlacementMode.Right);return button;}
		static void SetRailSelection(Button button,bool active){button.Foreground=active?ElectronDesktopTheme.Ink:RailInk;button.Background=active?RailSelection:Brushes.Transparent;button.BorderBrush=Brushes.Transparent;button.FontWeight=active?FontWeights.SemiBold:FontWeights.Normal;AutomationProperties.SetHelpText(button,active?L.T("已选中"):"");}
		internal bool IsTitleBar(Point screen) {
			// While any child tagged as the file picker is present, no point counts as title bar,
			// so dragging cannot start over that overlay.
			if(System.Linq.Enumerable.Any(System.Linq.Enumerable.OfType<FrameworkElement>(Children),child=>object.Equals(child.Tag,"launcher-file-picker")))return false;
			// Returns false before layout or when the control is not in a presentation source,
			// since PointFromScreen needs one.
			if(!IsVisible||header==null||PresentationSource.FromVisual(this)==null)return false;
			var hit=InputHitTest(PointFromScreen(screen)) as DependencyObject;
			while(hit!=null){
				// Any button on the path (window buttons, account entry, brand button) keeps its
				// click instead of starting a drag.
				if(hit is System.Windows.Controls.Primitives.ButtonBase)return false;
				if(ReferenceEquals(hit,header))return true;
				// Visual-tree parents are followed for visuals; non-visual elements such as text
				// runs have none, so the logical parent is used.
				hit=hit is Visual||hit is System.Windows.Media.Media3D.Visual3D?VisualTreeHelper.GetParent(hit):LogicalTreeHelper.GetParent(hit);
			}
			// A point reaches true only if the walk hits the header itself; points outside the
			// header, or on nothing, give false.
			return false;
		}
		/// <summary>
		/// The close, minimise and maximise buttons complete synchronously; the name doubles as the
		/// Tag and tooltip.
		/// </summary>
		Button WindowAction(string geometry,string name,Action action){var button=Action(name,()=>{action();return Task.FromResult(false);});button.Content=new System.Windows.Shapes.Path{Data=Geometry.Parse(geometry),Stroke=Muted,StrokeThickness=1.2,Width=13,Height=12,Stretch=Stretch.Uniform};button.Template=LauncherGlyphs.QuietTemplate();button.Background=Brushes.Transparent;button.BorderBrush=Brushes.Transparent;button.Padding=new Thickness(0);button.MinWidth=button.MinHeight=0;button.Width=44;button.Tag=name;button.ToolTip=L.T(name);return button;}
		internal void OpenWindowMenu(bool atPointer){
			// Opening from the keyboard places the menu relative to the workspace at (12, 36);
			// opening from a click places it at the pointer. Any previous menu and the account
			// menu are closed first, so only one popup is open.
			if(windowMenu!=null)windowMenu.IsOpen=false;CloseAccountMenu(false);windowMenu=LauncherGlyphs.CreateMenu();windowMenu.PlacementTarget=this;windowMenu.Placement=atPointer?System.Windows.Controls.Primitives.PlacementMode.MousePoint:System.Windows.Controls.Primitives.PlacementMode.Relative;if(!atPointer){windowMenu.HorizontalOffset=12;windowMenu.VerticalOffset=36;}
			bool normal=owner.WindowState==System.Windows.Forms.FormWindowState.Normal;
			string[] headers={"还原窗口","移动窗口","调整窗口大小","最小化","最大化","关闭"};string[] icons={"restore","move","resize","minimize","maximize","close"};int[] commands={0xF120,0xF010,0xF000,0xF020,0xF030,0xF060};
			// Each header matches by position the command code passed to
			// owner.ExecuteWindowCommand, except the last, which calls owner.Close. Restore is
			// enabled only when the window is not Normal; move, size and maximise only when it is;
			// minimise and close are always enabled. The command runs through BeginInvoke, after
			// the menu has closed.
			for(int i=0;i<headers.Length;i++){int command=commands[i];if(i==5)windowMenu.Items.Add(new Separator());var item=new MenuItem{Header=L.T(headers[i]),Icon=LauncherGlyphs.Create(icons[i],15,Gold),IsEnabled=i==0?!normal:(i==1||i==2||i==4)?normal:true};AutomationProperties.SetName(item,L.T(headers[i]));item.Click+=delegate{windowMenu.IsOpen=false;Dispatcher.BeginInvoke(new Action(delegate{if(command==0xF060)owner.Close();else owner.ExecuteWindowCommand(command);}));};windowMenu.Items.Add(item);}windowMenu.IsOpen=true;
		}
		/// <summary>
		/// The button's HwndSource is captured before the run. Afterwards the button is re-enabled
		/// only if that source still has a root visual, so a window torn down during the task is
		/// left alone. Failures are logged and reported on the status line, never rethrown. Once
		/// stopped, clicks do nothing and the refresh step is skipped.
		/// </summary>
		Button Action(string text,Func<Task> run){var button=new Button{Content=L.T(text)};AutomationProperties.SetName(button,L.T(text));var icon=text=="加载更多"?"more":(text=="最新对局"||text=="最近对局")?"history":text=="定位本人"?"locate":(text=="重试"||text=="重新检测"||text=="重新连接"||text=="重试余额")?"refresh":text=="选择客户端"?"folder":(text=="打开 Steam"||text=="打开蒸汽平台")?"steam":null;if(icon!=null)button.Template=LauncherGlyphs.ActionTemplate(icon);button.Click+=async delegate{if(stopped)return;var panel=System.Windows.PresentationSource.FromVisual(button) as System.Windows.Interop.HwndSource;button.IsEnabled=false;try{status.Text=L.T(text);await run();status.Text=L.T("已完成：")+L.T(text);}catch(Exception error){RecordLog(error);status.Text=L.T("暂时无法完成「")+L.T(text)+L.T("」，请稍后重试");}finally{if(panel!=null&&panel.RootVisual!=null)button.IsEnabled=true;if(!stopped){UpdateNavigationAvailability();UpdateAccountEntry();UpdateAccountPortrait();}}};return button;
		}
		StackPanel ProgressPanel(string title,string detail){var panel=new StackPanel{MaxWidth=560,Margin=new Thickness(24,64,24,32),HorizontalAlignment=HorizontalAlignment.Center};var heading=T(L.T(title),28,Ink,true);heading.TextWrapping=TextWrapping.Wrap;panel.Children.Add(heading);var body=T(L.T(detail),16,Muted,false);body.TextWrapping=TextWrapping.Wrap;body.Margin=new Thickness(0,18,0,0);panel.Children.Add(body);return panel;}
		/// <summary>
		/// The stage is set first because UpdateNavigationAvailability reads it: while Authorizing
		/// or Detecting, the rail is disabled unless a launcher surface or demo mode exists.
		/// </summary>
		void ShowConnecting(bool authorizing){connectionStage=authorizing?ConnectionStage.Authorizing:ConnectionStage.Detecting;ResetBody(false);content.Children.Add(ProgressPanel(authorizing?"正在连接战绩服务…":"正在识别所选Steam账户…",authorizing?"正在为当前账号建立查询连接。":"确认当前登录账号后，将继续查询。"));status.Text=L.T(authorizing?"正在连接战绩服务…":"正在识别所选Steam账户…");UpdateAccountEntry();UpdateNavigationAvailability();}
		/// <summary>
		/// The account entry stays usable after a failed connection, even though the rail is off,
		/// so the user can still switch accounts; it is always off while stopped or resuming.
		/// </summary>
		void UpdateNavigationAvailability(){bool inactive=stopped||resuming||(launcherSurface==null&&!demo&&connectionStage!=ConnectionStage.Ready);foreach(var button in navigation)if(button!=null)button.IsEnabled=!inactive;if(playerNavigation!=null)playerNavigation.IsEnabled=!inactive;if(accountEntry!=null)accountEntry.IsEnabled=!stopped&&!resuming&&(!inactive||connectionStage==ConnectionStage.Failed);}
		/// <summary>
		/// While resuming, the entry shows a confirming label and returns before any identity is
		/// read.
		/// </summary>
		void UpdateAccountEntry(){if(beforeEntryRestyle!=null)beforeEntryRestyle();CloseAccountMenu(false);UpdateHomeIdentity();UpdateAccountPortrait();if(accountEntry==null)return;if(resuming){accountName.Text=L.T("正在确认账号…");clientName.Text="";accountEntry.ToolTip=L.T("确认完成后恢复上次阅读位置。");AutomationProperties.SetName(accountEntry,accountName.Text);return;}
			// The display name falls back from persona name to SteamId when the persona is empty;
			// the tooltip adds the SteamId and client path only once the identity is query-ready.
			bool known=identity!=null&&identity.QueryReady;string name=demo?L.T("演示玩家"):(known?(string.IsNullOrEmpty(identity.PersonaName)?identity.SteamId:identity.PersonaName):L.T("未连接账号"));ColorEmoji.SetText(accountName,name,null);string client=demo?L.T("离线演示"):known?L.T(identity.WebAuthenticated?"Steam 网页账号":Steam.ClientName(identity.ClientPath)):L.T("等待登录");clientName.Text=client+" · "+L.T("切换账号");string account=name+"\n"+client+(known?"\nSteamID "+identity.SteamId+"\n"+identity.ClientPath:"")+"\n"+L.T("切换账号 / 贝币");accountEntry.ToolTip=account;AutomationProperties.SetName(accountEntry,name+" · "+client+" · "+L.T("账号菜单"));
		}
		Task OpenAccountMenuAsync(){return OpenAccountPanelAsync(false);}

	}
}
