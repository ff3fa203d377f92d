/*
 * Builds an offline, made-up records center: five tabbed pages (match history, ladder, hero and
 * skill statistics, top-up history) and a drill-down match report, all drawn from LauncherDemoData
 * into one shared DemoGrid. Every view change goes through ReloadAsync or Populate. ReloadAsync
 * shows a short loading state and then calls Populate. Populate clears the grid and rebuilds
 * columns and rows from the current page, scenario, search text, row count and open battle.
 * SetHeading and Arrange keep the header and layout in step with that state. Public members such
 * as SelectPageAsync, SetScenarioAsync, ApplyFilter and InitialLoad let callers drive the form and
 * await its loads.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelreRa
{
	public sealed class LauncherQueryDemoForm : ChromeForm
	{
		private readonly Func<string?> selectedClient;
		private readonly DemoGameImages images = new DemoGameImages();
		private readonly ArtButton[] tabs = new ArtButton[5];
		private readonly ArtButton back = new ArtButton(), live = new ArtButton(), refresh = new ArtButton(), more = new ArtButton();
		private readonly ArtButton close = new ArtButton(), minimize = new ArtButton(), maximize = new ArtButton();
		private readonly Label title = new Label(), subtitle = new Label(), source = new Label(), footer = new Label(), account = new Label(), empty = new Label();
		private readonly TextBox search = new TextBox();
		private readonly ComboBox scenario = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
		private readonly Panel workspace = new Panel(), toolbar = new Panel();
		private readonly DemoGrid grid = new DemoGrid();
		private readonly PictureBox portrait = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom };
		private readonly ContextMenuStrip inspect = new ContextMenuStrip();
		/// <summary>
		/// The match shown in the report view; while non-null, Populate builds the report instead
		/// of the current page.
		/// </summary>
		private DemoBattle? battle;
		private int page;
		/// <summary>
		/// Number of rows generated on history and ladder pages; starts at 12 and grows in steps of
		/// 12 through LoadMore.
		/// </summary>
		private int loaded = 12;
		/// <summary>
		/// Incremented by every reload and by Dispose, so an older ReloadAsync can tell it has been
		/// superseded once its delay ends.
		/// </summary>
		private int generation;
		private bool loading;
		private bool disposed;
		/// <summary>
		/// Grid position saved by OpenBattle, restored by ReturnToHistory.
		/// </summary>
		private int savedRow = -1, savedScroll;
		private LauncherRecordsForm? liveWindow;
		/// <summary>
		/// Completed after the first reload triggered by Shown, or faulted if that reload or the
		/// account read throws.
		/// </summary>
		private readonly TaskCompletionSource<bool> initialLoad = new TaskCompletionSource<bool>();
		/// <summary>
		/// Holds the reload started by the scenario combo's change handler, so SetScenarioAsync can
		/// await it.
		/// </summary>
		private Task scenarioLoad = Task.FromResult(false);
		public Task InitialLoad { get { return initialLoad.Task; } }
		/// <summary>
		/// The cast relies on the combo items being added in the same order as the enum's numeric
		/// values; Math.Max maps an unselected -1 to the first value.
		/// </summary>
		public LauncherDemoScenario Scenario { get { return (LauncherDemoScenario)Math.Max(0, scenario.SelectedIndex); } }
		public bool IsBattleOpen { get { return battle != null; } }
		public int VisibleRows { get { return grid.Rows.Count; } }
		public string SourceText { get { return source.Text; } }
		public void ApplyFilter(string value) { search.Text = value ?? ""; }
		/// <summary>
		/// Caps at 24 rows on history and 60 elsewhere; for example, on history 12 becomes 24,
		/// after which Populate disables the button.
		/// </summary>
		public void LoadMore() { if (more.Enabled) { loaded = Math.Min(loaded + 12, page == 0 ? 24 : 60); Populate(); } }

		public LauncherQueryDemoForm() : this(null) {}
		public LauncherQueryDemoForm(Func<string?>? client)
		{
			// Without a supplied resolver, the client path comes from the saved preferences each
			// time it is invoked.
			selectedClient = client ?? (() => Steam.FindExe(Preferences.Load(Preferences.FilePath).SteamExe));
			Text = "CYMETIX · " + L.T("战绩中心") + " · " + L.T("演示数据");
			Icon = Theme.CreateIcon(); Font = new Font(Theme.FontName, 10); BackColor = Theme.Background; ForeColor = Theme.Text; DoubleBuffered = true; AutoScaleMode = AutoScaleMode.Dpi; MinimumSize = new Size(840, 680); StartPosition = FormStartPosition.CenterScreen;
			// Clamps to the screen's working area; for example, a 1366×728 area yields a 1318×680
			// client.
			var area = Screen.PrimaryScreen.WorkingArea; ClientSize = new Size(Math.Min(1520, area.Width - 48), Math.Min(960, area.Height - 48));
			var brand = Label("CYMETIX", 17, Theme.Gold, true); brand.SetBounds(24, 15, 138, 38); Controls.Add(brand);
			string[] names = { "我的战绩", "天梯积分", "英雄统计", "技能统计", "我的贝币" };
			// The index is copied per iteration so each tab's handler selects its own page.
			for(int i=0;i<tabs.Length;i++){int index=i;tabs[i]=Button(names[i], new EventHandler(async delegate{await SelectPageAsync(index);}));}
			source.Text = L.T("演示数据");source.ForeColor=Theme.Gold;source.Font=new Font(Theme.FontName,10,FontStyle.Bold);source.TextAlign=ContentAlignment.MiddleRight;Controls.Add(source);
			close.Text="×";minimize.Text="−";maximize.Text="□";Controls.Add(close);Controls.Add(minimize);Controls.Add(maximize);
			close.AccessibleName=L.T("关闭");minimize.AccessibleName=L.T("最小化");maximize.AccessibleName=L.T("最大化");close.Click+=delegate{Close();};minimize.Click+=delegate{WindowState=FormWindowState.Minimized;};maximize.Click+=delegate{WindowState=WindowState==FormWindowState.Maximized?FormWindowState.Normal:FormWindowState.Maximized;};
			title.ForeColor=Theme.Text;title.Font=new Font(Theme.FontName,27,FontStyle.Bold);Controls.Add(title);
			subtitle.ForeColor=Theme.Muted;subtitle.Font=Font;Controls.Add(subtitle);
			account.ForeColor=Theme.Muted;account.TextAlign=ContentAlignment.MiddleRight;account.AutoEllipsis=true;Controls.Add(account);
			Controls.Add(portrait);
			back.Text=L.T("返回战绩");Controls.Add(back);back.Click+=delegate{ReturnToHistory();};
			live.Text=L.T("连接真实查询");Controls.Add(live);live.Click+=delegate{OpenLive();};
			workspace.BackColor=Theme.Background;Controls.Add(workspace);
			workspace.Controls.Add(grid);
			empty.TextAlign=ContentAlignment.MiddleCenter;empty.ForeColor=Theme.Muted;empty.Font=new Font(Theme.FontName,13);workspace.Controls.Add(empty);
			Controls.Add(toolbar);toolbar.BackColor=Theme.Sidebar;
			var filter=Label(L.T("筛选"),10,Theme.Muted,false);filter.SetBounds(14,10,70,30);toolbar.Controls.Add(filter);
			search.BackColor=Theme.Card;search.ForeColor=Theme.Text;search.BorderStyle=BorderStyle.FixedSingle;search.Font=Font;search.AccessibleName=L.T("按英雄、玩家或比赛ID筛选");toolbar.Controls.Add(search);
			// Typing refilters immediately, except during a pending reload, which will populate
			// anyway, and in the report view, where the search box is disabled.
			search.TextChanged+=delegate{if(!loading && battle==null)Populate();};
			// Changing scenario regenerates an open report so it picks up the partial-fields flag,
			// then stores the reload task for SetScenarioAsync.
			scenario.Items.AddRange(new object[]{L.T("完整数据"),L.T("暂无记录"),L.T("历史缺字段"),L.T("加载失败")});scenario.BackColor=Theme.Card;scenario.ForeColor=Theme.Text;scenario.Font=Font;scenario.AccessibleName=L.T("演示场景");toolbar.Controls.Add(scenario);scenario.SelectedIndex=0;scenario.SelectedIndexChanged+=delegate{if(battle!=null)battle=LauncherDemoData.Battle(battle.Id,Scenario==LauncherDemoScenario.Partial);scenarioLoad=ReloadAsync();};
			refresh.Text=L.T("刷新");toolbar.Controls.Add(refresh);refresh.Click+=async delegate{await ReloadAsync();};
			more.Text=L.T("加载更多");Controls.Add(more);more.Click+=delegate{LoadMore();};
			footer.ForeColor=Theme.Muted;footer.AutoEllipsis=true;Controls.Add(footer);
			grid.CellDoubleClick+=delegate(object? sender,DataGridViewCellEventArgs e){ActivateCell(e.RowIndex,e.ColumnIndex);};
			// A single click activates only the action column in list views; in the report view
			// any cell does, so icon cells open their inspect menu.
			grid.CellClick+=delegate(object? sender,DataGridViewCellEventArgs e){if(e.ColumnIndex==grid.Columns.Count-1||battle!=null)ActivateCell(e.RowIndex,e.ColumnIndex);};
			grid.KeyDown+=delegate(object? sender, KeyEventArgs e){if(e.KeyCode==Keys.Enter && grid.CurrentCell!=null){e.Handled=e.SuppressKeyPress=true;ActivateCell(grid.CurrentCell.RowIndex,grid.CurrentCell.ColumnIndex);}};
			grid.CellPainting+=PaintCell;grid.RowPostPaint+=delegate(object? sender,DataGridViewRowPostPaintEventArgs e){
				// Only team header rows carry an int tag in the report view; list rows also hold
				// ints but are excluded by the battle check. The band is painted over the whole
				// row so the team summary spans every column.
				if(battle==null || !(grid.Rows[e.RowIndex].Tag is int))return;int team=(int)grid.Rows[e.RowIndex].Tag;
				using(var band=new SolidBrush(Theme.Sidebar))e.Graphics.FillRectangle(band,e.RowBounds);
				string text=L.T(team==2?"天辉":"夜魇")+"   "+battle.TeamKills(team)+"   ·   "+L.T(battle.Winner==team?"获胜":"失败");
				TextRenderer.DrawText(e.Graphics,text,Font,new Rectangle(e.RowBounds.Left+12,e.RowBounds.Top,Math.Max(250,grid.ClientSize.Width-40),e.RowBounds.Height),battle.Winner==team?Theme.Gold:Theme.Muted,TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter);
			};
			// Setting ClientSize above raises Resize before the tabs exist, which is why Arrange
			// skips null tabs. The Steam account read starts only after the initial load has been
			// reported.
			Resize+=delegate{Arrange();};Shown+=async delegate{try{await ReloadAsync();initialLoad.TrySetResult(true);await ReadLocalSteamAsync();}catch(Exception ex){initialLoad.TrySetException(ex);throw;}};Arrange();
		}
		private static Label Label(string text,float size,Color color,bool bold){return new Label{Text=text,ForeColor=color,Font=new Font(Theme.FontName,size,bold?FontStyle.Bold:FontStyle.Regular),AutoEllipsis=true};}
		private ArtButton Button(string text,EventHandler handler){var button=new ArtButton{Text=L.T(text)};Controls.Add(button);button.Click+=handler;return button;}
		private async Task ReadLocalSteamAsync()
		{
			try{
				var selected = selectedClient();
				// The account read runs on a worker thread; the form may be disposed by the time
				// it returns, hence the check before touching labels.
				LauncherSteamAccount steam=await Task.Run(()=>new WindowsLauncherSteamAccounts().Read(selected,true));
				if(disposed)return;account.Text=steam.Active?L.T("本机Steam已识别 · 演示数据独立"):L.T("真实查询需先登录所选Steam");account.AccessibleName=steam.Active?L.T("当前Steam账户")+": "+steam.SteamId+" · "+L.T("演示数据独立"):account.Text;
			}catch(Exception ex){if(!(ex is System.IO.IOException||ex is UnauthorizedAccessException||ex is ArgumentException||ex is InvalidOperationException))throw;if(!disposed)account.Text=L.T("真实查询需先登录所选Steam");}
		}
		private void OpenLive()
		{
			// One live window is reused until it is disposed, then a fresh one is created.
			if(liveWindow==null||liveWindow.IsDisposed)liveWindow=new LauncherRecordsForm(selectedClient,null,null,true,"https://query.example",null);
			if(!liveWindow.Visible)liveWindow.Show(this);else liveWindow.Activate();
		}

		[SuppressMessage("Style", "VSTHRD200:Use \"Async\" suffix for async methods", Justification = "Deterministic UI-test API")]
		public async Task SelectPageAsync(int index)
		{
			if(index<0||index>=tabs.Length)throw new ArgumentOutOfRangeException("index");
			// Clearing the search may already repopulate the new page through the TextChanged
			// handler; ReloadAsync then replaces that with the loading state.
			page=index;battle=null;loaded=12;search.Text="";await ReloadAsync();
		}
		[SuppressMessage("Style", "VSTHRD200:Use \"Async\" suffix for async methods", Justification = "Deterministic UI-test API")]
		public async Task SetScenarioAsync(LauncherDemoScenario value)
		{
			// Assigning SelectedIndex raises the change handler synchronously, which sets
			// scenarioLoad before it is awaited; an unchanged index raises nothing, so a reload is
			// started directly.
			if(scenario.SelectedIndex != (int)value){scenario.SelectedIndex=(int)value;await scenarioLoad;}else{await ReloadAsync();}
		}
		public async Task ReloadAsync()
		{
			// Each call takes a new token; if another reload or Dispose bumps the generation
			// during the 140 ms delay, this call returns without populating.
			int token=++generation;loading=true;grid.Visible=false;empty.Visible=true;empty.Text=L.T("正在加载演示数据…");refresh.Enabled=more.Enabled=false;SetHeading();
			await Task.Delay(140);if(disposed||token!=generation)return;loading=false;refresh.Enabled=true;Populate();
		}
		public void OpenBattle(int id)
		{
			// Reports open only from the history page, and not in the failure or empty scenarios,
			// where there are no rows to drill into.
			if(page!=0||Scenario==LauncherDemoScenario.Failure||Scenario==LauncherDemoScenario.Empty)return;
			savedRow=grid.CurrentRow==null?-1:grid.CurrentRow.Index;savedScroll=grid.FirstDisplayedScrollingRowIndex;
			battle=LauncherDemoData.Battle(id,Scenario==LauncherDemoScenario.Partial);SetHeading();Populate();
		}
		public void ReturnToHistory()
		{
			// Both restored positions are bounds-checked because the rebuilt history may have
			// fewer rows. Column 1 is used because column 0 holds the portrait.
			if(battle==null)return;battle=null;SetHeading();Populate();if(savedRow>=0&&savedRow<grid.Rows.Count)grid.CurrentCell=grid.Rows[savedRow].Cells[1];if(savedScroll>=0&&savedScroll<grid.Rows.Count)grid.FirstDisplayedScrollingRowIndex=savedScroll;grid.Focus();
		}
		private void SetHeading()
		{
			for(int i=0;i<tabs.Length;i++){tabs[i].Selected=i==page;tabs[i].Invalidate();}
			// The title's color follows the winning team, 2 or 3; the portrait shows the first
			// listed player's hero.
			if(battle!=null){title.Text=L.T(battle.Winner==2?"天辉胜利":"夜魇胜利");title.ForeColor=battle.Winner==2?Theme.Mint:Theme.Error;subtitle.Text=battle.TeamKills(2)+" : "+battle.TeamKills(3)+"   ·   "+L.T("比赛时长")+" "+Duration(battle.DurationSeconds)+"   ·   "+battle.Mode+"   ·   "+battle.MatchId;portrait.Image=images.Get("heroes",battle.Players[0].Hero);}
			else{title.ForeColor=Theme.Text;string[] t={"每一场对局，都值得回顾。","向更高处，继续前进。","找到你的制胜英雄","每一种组合，都有可能。","我的贝币"},s={"24 场对局 · 16 胜 8 负 · 胜率 66.7%","当前赛季 · 全区天梯 · 积分实时排序示例","近31天 · 按登场次数排序","近31天 · 自由组合的制胜线索","演示余额 12,800 贝币 · 仅供展示"};title.Text=L.T(t[page]);subtitle.Text=L.T(s[page]);portrait.Image=images.Get("heroes",LauncherDemoData.Heroes[page]);}
			back.Visible=battle!=null;search.Enabled=battle==null;Arrange();
		}
		/// <summary>
		/// Case-insensitive substring test against the trimmed search text; an empty search matches
		/// everything.
		/// </summary>
		private bool Matches(string text){return text.IndexOf(search.Text.Trim(),StringComparison.CurrentCultureIgnoreCase)>=0;}
		private void Populate()
		{
			if(disposed)return;grid.SuspendLayout();grid.Rows.Clear();grid.Columns.Clear();
			if(battle!=null)BuildBattle();else if(page==0)BuildHistory();else if(page==1)BuildLadder();else if(page==2||page==3)BuildStatistics();else BuildWallet();
			// The failure and empty scenarios still build the grid, then discard its rows, so the
			// grid columns exist but the placeholder label is shown.
			bool failure=Scenario==LauncherDemoScenario.Failure;bool none=Scenario==LauncherDemoScenario.Empty||grid.Rows.Count==0;
			if(failure||Scenario==LauncherDemoScenario.Empty)grid.Rows.Clear();
			// The load-more button only appears on the history and ladder pages, and is enabled
			// only after loading, with rows present, below the page cap.
			empty.Text=failure?L.T("演示加载失败。点击刷新重试，或切换演示场景。"):(search.Text.Length>0?L.T("没有匹配的记录，请调整筛选。"):L.T("该范围暂无记录。"));empty.Visible=failure?true:none;grid.Visible=!empty.Visible;more.Visible=battle==null&&(page==0||page==1);more.Enabled=!loading&&!failure&&!none&&loaded<(page==0?24:60);footer.Text=L.T("离线演示 · 虚构玩家与对局，不代表当前Steam账户战绩")+(battle!=null&&battle.Partial?"   ·   "+L.T("部分历史字段未提供"):"");grid.ResumeLayout();
		}
		/// <summary>
		/// FillWeight equals the width, so fill mode keeps the columns in proportion. The
		/// kill/death/assist header is shown as a fixed abbreviation instead of a translation.
		/// </summary>
		private void Column(string key,string name,int width){grid.Columns.Add(new DataGridViewTextBoxColumn{Name=key,HeaderText=name=="击杀 / 死亡 / 助攻"?"K / D / A":L.T(name),Width=width,MinimumWidth=width,FillWeight=width,SortMode=DataGridViewColumnSortMode.NotSortable});}
		private void HeroColumn(){grid.Columns.Add(new DataGridViewImageColumn{Name="portrait",HeaderText="",Width=90,MinimumWidth=90,FillWeight=90,ImageLayout=DataGridViewImageCellLayout.Zoom,DefaultCellStyle=new DataGridViewCellStyle{NullValue=null,Padding=new Padding(4)}});}
		private void BuildHistory()
		{
			HeroColumn();Column("hero","英雄",185);Column("result","结果",100);Column("kda","击杀 / 死亡 / 助攻",155);Column("duration","比赛时长",110);Column("elo","积分变化",100);Column("time","结束时间",190);Column("action","",140);
			// Each row's tag is the match id that ActivateCell passes to OpenBattle. Cells 2, 5
			// and 7 are the result, score change and action columns.
			for(int id=1;id<=loaded;id++){var match=LauncherDemoData.Battle(id,false);var self=match.Players[0];string hero=LauncherDemoData.HeroName(self.Hero);if(Matches(hero+" "+match.MatchId)){int r=grid.Rows.Add(images.Get("heroes",self.Hero),hero+"\n"+match.Mode,L.T(match.Winner==2?"胜利":"失败"),self.Kills+" / "+self.Deaths+" / "+self.Assists,Duration(match.DurationSeconds),match.Winner==2?"+16":"−28",match.EndedAt.ToString("MM-dd  HH:mm",L.Culture),L.T("查看战报")+"  ›");grid.Rows[r].Tag=id;grid.Rows[r].Cells[2].Style.ForeColor=match.Winner==2?Theme.Mint:Theme.Error;grid.Rows[r].Cells[5].Style.ForeColor=match.Winner==2?Theme.Mint:Theme.Error;grid.Rows[r].Cells[7].Style.ForeColor=Theme.Gold;}}
		}
		private void BuildLadder()
		{
			Column("rank","排名",90);HeroColumn();Column("name","玩家",280);Column("score","赛季积分",180);Column("wins","胜场",130);Column("rate","胜率",130);
			// Names repeat every ten rows with a numeric suffix, for example row 13 becomes
			// Names[3] plus " 2". The score falls by 19 per rank (3820, 3801, …) and the win rate
			// by 0.3 points. Row 7 is highlighted as the demo player.
			for(int i=0;i<loaded;i++){string name=LauncherDemoData.Names[i%10]+(i>=10?" "+(i/10+1):"");if(Matches(name)){int r=grid.Rows.Add(i+1,images.Get("heroes",LauncherDemoData.Heroes[i%10]),name+(i==7?"  ·  "+L.T("演示玩家"):""),(3820-i*19).ToString("N0",L.Culture),94-i,(68.3m-i*.3m).ToString("N1",L.Culture)+"%");if(i<3)grid.Rows[r].Cells[0].Style.ForeColor=Theme.Gold;if(i==7)grid.Rows[r].DefaultCellStyle.BackColor=Color.FromArgb(29,46,50);}}
		}
		private void BuildStatistics()
		{
			HeroColumn();Column("name",page==2?"英雄":"技能",300);Column("appearances","登场次数",170);Column("wins","胜场 / 有效场次",190);Column("rate","胜率",150);Column("pick","选择率",150);
			// Skill rows are taken seven per build: row 19 reads Builds[2][5], so the first three
			// builds need seven entries each.
			int count=page==2?10:20;for(int i=0;i<count;i++){string key=page==2?LauncherDemoData.Heroes[i]:LauncherDemoData.Builds[i/7][i%7];string name=page==2?LauncherDemoData.HeroName(key):AbilityName(key);if(Matches(name))grid.Rows.Add(images.Get(page==2?"heroes":"abilities",key),name,1462-i*47,(780-i*23)+" / "+(1390-i*42),(56.1m-i*.4m).ToString("N1",L.Culture)+"%",(16.2m-i*.5m).ToString("N1",L.Culture)+"%");}
		}
		/// <summary>
		/// Six fixed rows, one week apart, are always generated; the search filter is not applied
		/// here.
		/// </summary>
		private void BuildWallet(){Column("time","充值时间",240);Column("amount","人民币（元）",200);Column("coins","贝币",190);Column("order","订单号",400);for(int i=0;i<6;i++)grid.Rows.Add(new DateTime(2026,10,22).AddDays(-i*7).ToString("yyyy-MM-dd HH:mm",L.Culture),"30.00","3,000","DEMO-ORDER-"+(10001+i));}
		private void BuildBattle()
		{
			HeroColumn();Column("player","玩家 / 积分",188);Column("kda","击杀 / 死亡 / 助攻",125);Column("gold","剩余金币",88);Column("abilities","技能",240);Column("items","装备",225);Column("damage","英雄伤害",95);Column("buildings","摧毁建筑",84);Column("taken","承受伤害",95);Column("behavior","行为表现",88);Column("honors","荣誉称号",150);
			// Teams are numbered 2 and 3. Each gets a header row tagged with its team number, then
			// its players tagged with their DemoBattlePlayer objects.
			for(int team=2;team<=3;team++){int headerRow=grid.Rows.Add();var header=grid.Rows[headerRow];header.Height=32;header.Tag=team;header.Cells[1].Value=L.T(team==2?"天辉":"夜魇")+"   "+battle!.TeamKills(team)+"   ·   "+L.T(battle.Winner==team?"获胜":"失败");header.DefaultCellStyle.BackColor=Theme.Sidebar;header.DefaultCellStyle.ForeColor=battle.Winner==team?Theme.Gold:Theme.Muted;
				// The ability and item cells are left blank because PaintCell draws them as icon
				// strips; their tooltips list the names instead.
				foreach(var p in battle.Players.Where(p=>p.Team==team)){int r=grid.Rows.Add(images.Get("heroes",p.Hero),p.Name+(p.Self?"  ·  "+L.T("本人"):"")+"\nLv "+p.Level+"  ·  "+p.Elo+" ("+(p.Delta>=0?"+":"")+p.Delta+")",p.Kills+" / "+p.Deaths+" / "+p.Assists,p.Gold.ToString("N0",L.Culture),"","",Number(p.HeroDamage),Number(p.BuildingKills),Number(p.DamageTaken),p.Behavior==null?L.T("未知"):L.T(p.Behavior),string.Join(" · ",p.Honors.Select(L.T)));var row=grid.Rows[r];row.Tag=p;row.Height=50;row.Cells[1].ToolTipText=LauncherDemoData.HeroName(p.Hero)+" · Lv "+p.Level;row.Cells[4].ToolTipText=string.Join("\n",p.Abilities.Select(AbilityName));row.Cells[5].ToolTipText=p.Items==null?L.T("装备位置未知"):string.Join("\n",p.Items.Select((item,slot)=>(slot+1)+": "+(item==null?L.T("空槽"):AbilityName(item))));row.Cells[3].Style.ForeColor=Theme.Gold;row.Cells[9].Style.ForeColor=p.Behavior==null?Theme.Muted:Theme.Mint;if(p.Self){row.DefaultCellStyle.BackColor=Color.FromArgb(24,53,59);row.Cells[1].Style.ForeColor=Theme.Gold;}if(p.Honors.Contains("MVP"))row.Cells[10].Style.ForeColor=Theme.Gold;}
			}grid.ClearSelection();
		}
		/// <summary>
		/// Missing statistics show as a dash instead of a number.
		/// </summary>
		private static string Number(int? value){return value.HasValue?value.Value.ToString("N0",L.Culture):"—";}
		/// <summary>
		/// Formats seconds as minutes and seconds; for example, 125 gives "02:05".
		/// </summary>
		private static string Duration(int seconds){int m=seconds/60;return m.ToString("00")+":"+(seconds%60).ToString("00");}
		/// <summary>
		/// Turns a key such as "frost_nova" into "Frost Nova"; a null key (an empty slot) becomes a
		/// dash.
		/// </summary>
		private static string AbilityName(string? value){return value==null?"—":System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value.Replace('_',' '));}
		private void PaintCell(object? sender,DataGridViewCellPaintingEventArgs e)
		{
			// Custom drawing applies only to the ability (4) and item (5) cells of player rows in
			// the report view.
			if(battle==null||e.RowIndex<0||(e.ColumnIndex!=4&&e.ColumnIndex!=5))return;var p=grid.Rows[e.RowIndex].Tag as DemoBattlePlayer;if(p==null)return;e.PaintBackground(e.ClipBounds,true);var values=e.ColumnIndex==4?p.Abilities:p.Items;
			if(values==null){TextRenderer.DrawText(e.Graphics,L.T("装备位置未知"),Font,e.CellBounds,Theme.Muted,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);e.Handled=true;return;}
			// Abilities draw as 28×28 icons and items as 31×25, each followed by a 3-pixel gap.
			int x=e.CellBounds.X+8;int imageSize=e.ColumnIndex==4?28:25,width=e.ColumnIndex==4?28:31,y=e.CellBounds.Y+(e.CellBounds.Height-imageSize)/2;e.Graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;
			// A key without an image still takes up its slot, drawn as an empty outline.
			foreach(var key in values){var image=images.Get(e.ColumnIndex==4?"abilities":"items",key);if(image!=null)e.Graphics.DrawImage(image,new Rectangle(x,y,width,imageSize));else using(var outline=new Pen(Theme.Border))e.Graphics.DrawRectangle(outline,x,y,width,imageSize);x+=width+3;}
			// Marking the event handled stops the grid from painting the empty cell text over the
			// icons.
			e.Handled=true;
		}
		private void ActivateCell(int row,int column)
		{
			if(row<0||column<0)return;
			// Outside the report view, only history rows, which carry an int match id, open
			// anything.
			if(battle==null){if(page==0&&grid.Rows[row].Tag is int)OpenBattle((int)grid.Rows[row].Tag);return;}
			var p=grid.Rows[row].Tag as DemoBattlePlayer;if(p==null)return;
			// The inspect menu lists each ability or item with its icon at the mouse pointer,
			// naming empty slots or an unknown loadout.
			if(column==4||column==5){inspect.Items.Clear();var values=column==4?p.Abilities:p.Items;if(values==null)inspect.Items.Add(L.T("装备位置未知"));else foreach(var key in values)inspect.Items.Add(key==null?L.T("空槽"):AbilityName(key),images.Get(column==4?"abilities":"items",key));inspect.Show(Cursor.Position);}
		}
		private void Arrange()
		{
			// Below 1080 pixels wide the tabs move to a second row, and everything under them
			// shifts down by 16.
			int w=ClientSize.Width,h=ClientSize.Height;for(int i=0;i<tabs.Length;i++)if(tabs[i]!=null)tabs[i].SetBounds(170+i*115,14,109,40);source.SetBounds(w-290,18,140,32);minimize.SetBounds(w-144,16,34,30);maximize.SetBounds(w-102,16,34,30);close.SetBounds(w-60,16,34,30);int top=w<1080?104:88;
			// Narrow layout gives the five tabs equal widths across the client, less 24-pixel
			// margins.
			if(w<1080){for(int i=0;i<tabs.Length;i++)if(tabs[i]!=null)tabs[i].SetBounds(24+i*((w-48)/5),58,(w-48)/5-5,35);}
			portrait.SetBounds(24,top+8,138,84);title.SetBounds(185,top+2,w-430,53);subtitle.SetBounds(185,top+64,w-430,34);title.AutoEllipsis=subtitle.AutoEllipsis=true;account.TextAlign=ContentAlignment.MiddleLeft;account.SetBounds(185,top+100,w-220,22);live.SetBounds(w-208,top+42,184,36);
			portrait.Visible=battle==null;back.SetBounds(24,top+14,146,34);
			int filterY=top+125;toolbar.SetBounds(24,filterY,w-48,50);search.SetBounds(84,12,Math.Max(150,toolbar.Width-540),27);scenario.SetBounds(toolbar.Width-320,12,168,27);refresh.SetBounds(toolbar.Width-138,8,124,34);
			// The workspace keeps at least 180 pixels of height, leaving room for the footer and
			// load-more button.
			int gridY=toolbar.Bottom+12;workspace.SetBounds(24,gridY,w-48,Math.Max(180,h-gridY-63));
			grid.Dock=DockStyle.Fill;empty.SetBounds(30,30,workspace.Width-60,Math.Max(80,workspace.Height-60));footer.SetBounds(24,h-47,w-230,32);more.SetBounds(w-192,h-49,168,34);Invalidate();
		}
		protected override bool ProcessCmdKey(ref Message msg,Keys keyData){if(keyData==Keys.Escape&&battle!=null){ReturnToHistory();return true;}return base.ProcessCmdKey(ref msg,keyData);}
		/// <summary>
		/// The divider's y positions (99 and 67) follow the same 1080-pixel breakpoint as Arrange.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);using(var p=new Pen(Theme.Border))e.Graphics.DrawLine(p,24,ClientSize.Width<1080?99:67,ClientSize.Width-24,ClientSize.Width<1080?99:67);}
		/// <summary>
		/// Setting disposed and bumping the generation stops pending reloads and the account read
		/// from touching disposed controls.
		/// </summary>
		protected override void Dispose(bool disposing){if(disposing&&!disposed){disposed=true;generation++;if(liveWindow!=null)liveWindow.Dispose();images.Dispose();inspect.Dispose();}base.Dispose(disposing);}
		/// <summary>
		/// Read-only, single full-row selection grid with fill-sized columns and dark theme styling
		/// shared by every view.
		/// </summary>
		private sealed class DemoGrid : DataGridView
		{
			public DemoGrid()
			{
				DoubleBuffered = true;BackgroundColor = Theme.Background;BorderStyle = BorderStyle.None;GridColor = Theme.Border;ReadOnly = true;AllowUserToAddRows = AllowUserToDeleteRows = AllowUserToResizeRows = false;RowHeadersVisible = false;SelectionMode = DataGridViewSelectionMode.FullRowSelect;MultiSelect = false;
				EnableHeadersVisualStyles = false;AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;ColumnHeadersHeight = 44;ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;RowTemplate.Height = 66;
				ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Theme.Sidebar, ForeColor = Theme.Muted, Font = new Font(Theme.FontName, 10.0f), Padding = new Padding(8,0,0,0), WrapMode = DataGridViewTriState.True };
				DefaultCellStyle = new DataGridViewCellStyle { BackColor = Theme.Background, ForeColor = Theme.Text, SelectionBackColor = Color.FromArgb(36, 49, 64), SelectionForeColor = Theme.Text, Padding = new Padding(8,0,0,0), Font = new Font(Theme.FontName, 10.0f), WrapMode = DataGridViewTriState.True };
				AlternatingRowsDefaultCellStyle.BackColor = Theme.Sidebar;CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal;ColumnHeadersBorderStyle=DataGridViewHeaderBorderStyle.None;AccessibleName=L.T("查询结果");
			}
		}
	}
}
