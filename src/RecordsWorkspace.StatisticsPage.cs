/*
 * Builds and renders the desktop statistics page for heroes or abilities inside RecordsWorkspace,
 * driven by one StatisticsMemory that holds the loaded rows, sort, search, minimum valid count,
 * selection, date range and comparison flag. BuildDesktopStatistics creates the header, toolbar,
 * chart host and footer, and must run first because UpdateUsageFooter and the row rendering write
 * to the footer texts, compare button, chart toggle and search box it creates. RenderUsageAtOffset
 * then sorts and filters state.Rows into usageMatched and either hands off to the comparison view
 * or fills content with a column header and a ViewportRows list. Shared fields such as
 * usageMatched, usageChecks and statisticsGrids are cleared on each rebuild and kept in step by
 * the row factory and release callbacks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Forms=System.Windows.Forms;
using Controls=System.Windows.Controls;
using Media=System.Windows.Media;
using Shapes=System.Windows.Shapes;
using QRCoder;

namespace SelreRa {
    internal sealed partial class RecordsWorkspace : Grid {
        private void BuildDesktopStatistics(bool abilities, StatisticsMemory state) {
            // Bumps the revision counter and clears the busy flag before any of the old page is
            // torn down.
            usageRevision++;
            usageBusy=false;
            if(usagePopup!=null) usagePopup.IsOpen=false;
            content.Children.Clear();
            dataHeader.Children.Clear();
            statisticsGrids.Clear();
            usageChecks.Clear();
            // Starts with no matched rows so the footer count reads zero until a render fills
            // usageMatched.
            usageMatched=new IDictionary<string, object>[0];
            // Narrow windows, 1190 pixels wide or less, use RailGap as the side margin instead of
            // 24.
            body.Margin=new Thickness(ActualWidth<=1190?RailGap:24, 0, ActualWidth<=1190?RailGap:24, 12);
            content.Background=dataHeader.Background=Brushes.Transparent;
            content.HorizontalAlignment=HorizontalAlignment.Stretch;
            dataHeader.Children.Add(new Border{Child=StatisticsScopeHeading(abilities, false), BorderBrush=B("#0BFFFFFF"), BorderThickness=new Thickness(0, 0, 0, 1)});
            Grid toolbar=new Grid{Margin=new Thickness(0, 9, 0, 9)};
            toolbar.ColumnDefinitions.Add(new ColumnDefinition{MaxWidth=360});
            toolbar.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            toolbar.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            toolbar.ColumnDefinitions.Add(new ColumnDefinition());
            toolbar.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            Grid searchGrid=new Grid{MinWidth=140};
            // The search box is seeded from the remembered search text so a rebuild keeps what the
            // user typed.
            statisticsSearch=new TextBox{Style=ElectronDesktopTheme.Style("Input"), Height=36, MinHeight=36, MaxLength=128, Padding=new Thickness(32, 5, 28, 5), Text=state.Search};
            statisticsSearch.ToolTip=L.T(abilities?"技能名或 ID":"英雄名或 ID");
            AutomationProperties.SetName(statisticsSearch, L.T(abilities?"搜索技能":"搜索英雄"));
            statisticsSearch.ContextMenu=LauncherGlyphs.EditMenu(statisticsSearch);
            searchGrid.Children.Add(statisticsSearch);
            TextBlock placeholder=T(L.T(abilities?"技能名或 ID":"英雄名或 ID"), 13, LadderQuiet, false);
            placeholder.Margin=new Thickness(32, 0, 28, 0);
            placeholder.IsHitTestVisible=false;
            // The placeholder's visibility starts from the remembered search text; the search
            // box's TextChanged handler (SearchChanged) updates it as the user types.
            placeholder.Visibility=state.Search.Length==0?Visibility.Visible:Visibility.Collapsed;
            searchGrid.Children.Add(placeholder);
            // The toolbar's buttons and the search box act on this page's memory through one
            // context.
            UsageToolbarContext usageContext=new UsageToolbarContext{workspace=this, abilities=abilities, state=state, placeholder=placeholder};
            FrameworkElement searchIcon=LauncherGlyphs.Create("search", 16, LadderQuiet);
            searchIcon.IsHitTestVisible=false;
            searchIcon.HorizontalAlignment=HorizontalAlignment.Left;
            searchIcon.Margin=new Thickness(10, 0, 0, 0);
            searchGrid.Children.Add(searchIcon);
            // Clears the box and puts focus back in it; the TextChanged handler below then
            // re-renders the list.
            Button clearSearch=CompetitiveAction("清除筛选", ()=>{
                statisticsSearch.Clear();
                statisticsSearch.Focus();
                return Task.FromResult(false);
            }, null);
            clearSearch.Content=LauncherGlyphs.Create("close", 12, LadderQuiet);
            clearSearch.Width=26;
            clearSearch.MinHeight=clearSearch.Height=26;
            clearSearch.Padding=new Thickness(5);
            clearSearch.HorizontalAlignment=HorizontalAlignment.Right;
            searchGrid.Children.Add(clearSearch);
            toolbar.Children.Add(searchGrid);
            usagePresets.Clear();
            StackPanel dateButtons=new StackPanel{Orientation=Orientation.Horizontal, Margin=new Thickness(10, 0, 4, 0)};
            // One button per preset length: 1 is labelled as today, 7 and 30 as the last 7 and 30
            // days; each is stored in usagePresets by its day count so UpdateUsageFooter can
            // highlight the applied one.
            foreach(int days in new[]{1,7,30}) {
                int captured=days;
                Button preset=CompetitiveAction(days==1?"今天":days==7?"近 7 天":"近 30 天", new UsageRangeContext{toolbar=usageContext, days=captured}.ApplyAsync, null);
                preset.MinHeight=preset.Height=34;
                preset.Padding=new Thickness(13, 4, 13, 4);
                usagePresets[captured]=preset;
                dateButtons.Children.Add(preset);
            }
            Grid.SetColumn(dateButtons, 1);
            toolbar.Children.Add(dateButtons);
            // The action body does nothing; the real work is the Click handler, which opens the
            // date and sample filter with the same state.
            Button filters=CompetitiveAction("日期与样本", ()=>Task.FromResult(false), "sliders");
            usageContext.filters=filters;
            filters.Click += usageContext.OpenFilters;
            Grid.SetColumn(filters, 2);
            toolbar.Children.Add(filters);
            StackPanel tools=new StackPanel{Orientation=Orientation.Horizontal};
            // Refresh rereads the range that is applied, not half-edited filter dates.
            usageRefresh=CompetitiveAction("刷新", usageContext.RefreshAsync, null);
            usageRefresh.Content=LauncherGlyphs.Create("refresh", 16, LadderQuiet);
            usageRefresh.Width=34;
            tools.Children.Add(usageRefresh);
            // Toggles the chart and redraws it from the page's memory.
            usageChartToggle=CompetitiveAction("图表", usageContext.ToggleChartAsync, "statistics");
            tools.Children.Add(usageChartToggle);
            usageCompare=CompetitiveAction("对比", usageContext.ToggleComparisonAsync, "columns");
            tools.Children.Add(usageCompare);
            Grid.SetColumn(tools, 4);
            toolbar.Children.Add(tools);
            dataHeader.Children.Add(toolbar);
            usageError=T("", 12, Loss, false);
            usageError.Visibility=Visibility.Collapsed;
            usageError.TextWrapping=TextWrapping.Wrap;
            dataHeader.Children.Add(usageError);
            while(body.RowDefinitions.Count<4) body.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            // Earlier chart and footer borders carry the "usage-extra" tag; removing them first
            // keeps a rebuild from stacking a second copy in the same rows.
            foreach(FrameworkElement old in body.Children.OfType<FrameworkElement>().Where(e=>Equals(e.Tag,"usage-extra")).ToArray()) body.Children.Remove(old);
            // Chart height scales with the window but never drops below 155: at ActualHeight 900
            // it is (900-200)*0.43 = 301, at 500 it would be 129 and becomes 155.
            usageChart=new Border{Tag="usage-extra", Visibility=Visibility.Collapsed, Background=B("#17181C"), BorderBrush=B("#0BFFFFFF"), BorderThickness=new Thickness(1), Height=Math.Max(155, (ActualHeight-200)*0.43)};
            Grid.SetRow(usageChart, 2);
            body.Children.Add(usageChart);
            DockPanel footer=new DockPanel{Height=28, LastChildFill=true};
            Button info=CompetitiveAction("统计口径", ()=>Task.FromResult(false), null);
            info.Content=LauncherGlyphs.Create("info", 16, LadderQuiet);
            info.Width=28;
            info.MinHeight=info.Height=28;
            info.Padding=new Thickness(4);
            usageContext.info=info;
            info.Click += usageContext.OpenInformation;
            DockPanel.SetDock(info, Dock.Right);
            footer.Children.Add(info);
            usageCount=T("", 12, LadderQuiet, false);
            usageCount.Margin=new Thickness(8, 0, 4, 0);
            DockPanel.SetDock(usageCount, Dock.Right);
            footer.Children.Add(usageCount);
            usageSource=T("", 12, ElectronDesktopTheme.Ink, false);
            footer.Children.Add(usageSource);
            usageFooter=new Border{Tag="usage-extra", Child=footer, Background=B("#191A1F"), BorderBrush=B("#17FFFFFF"), BorderThickness=new Thickness(1, 0, 1, 1), CornerRadius=new CornerRadius(0, 0, 6, 6), Padding=new Thickness(12, 0, 0, 0)};
            Grid.SetRow(usageFooter, 3);
            body.Children.Add(usageFooter);
            // Each keystroke cancels any pending search timer and active animation, and captures
            // the current ViewportRows before a 75 ms fade of the content.
            statisticsSearch.TextChanged += usageContext.SearchChanged;
            // Escape clears the search and is marked handled so it does not reach other handlers.
            statisticsSearch.PreviewKeyDown+=(sender, e)=>{ if(e.Key==Key.Escape){statisticsSearch.Clear(); e.Handled=true;} };
            // Rows are null until a query result arrives, so only a waiting message is shown and
            // no list is built here.
            if(state.Rows==null) content.Children.Add(T(L.T("正在查询…"), 14, LadderQuiet, false));
            UpdateUsageFooter(state);
            ApplyFrozenColumns();
        }
        /// <summary>
        /// Every stats grid has six equal columns (name, appearances, pick share, wins over valid,
        /// win rate, selection) and is sized to the content width, or to the viewport width with a
        /// floor of 820 when content has no explicit width.
        /// </summary>
        private Grid UsageGrid() {
            var grid=new Grid();
            for(int column=0;column<6;column++) grid.ColumnDefinitions.Add(new ColumnDefinition());
            SizeStatisticsGrid(grid, double.IsNaN(content.Width)?Math.Max(820, reportScroll.ViewportWidth):content.Width);
            // Registered in statisticsGrids, which both builders clear and ReleaseRow prunes, so
            // the list only holds grids still on screen.
            statisticsGrids.Add(grid);
            return grid;
        }
        private void UpdateUsageFooter(StatisticsMemory state) {
            // The footer stays hidden until rows exist, matching the waiting message shown by the
            // builder.
            usageFooter.Visibility=state.Rows==null?Visibility.Collapsed:Visibility.Visible;
            // Shows the applied date range, falling back to the pending start and end when nothing
            // has been applied, plus the participant total when one is known.
            usageSource.Text=(state.AppliedStart??state.StartDate)+" – "+(state.AppliedEnd??state.EndDate)+(state.Participants==null?"":" · "+L.T("参与人次")+" "+UsageNumber(state.Participants));
            // Appends a gold note when the pending dates differ from the applied ones, telling the
            // user the dates still need applying.
            if(state.AppliedStart!=null && (state.StartDate!=state.AppliedStart || state.EndDate!=state.AppliedEnd)) usageSource.Inlines.Add(new Run(" · "+L.T("日期待应用")){Foreground=ElectronDesktopTheme.Gold});
            usageCount.Text=L.F("{0} 项", usageMatched.Length);
            // The compare button shows the selection count against the cap of three, and its label
            // switches to a return-to-list text while comparison is open.
            usageCompare.Content=L.T(state.ComparisonOpen?"返回列表":"对比")+" "+state.Selected.Count+" / 3";
            // Comparison needs at least two selected entries.
            usageCompare.IsEnabled=state.Selected.Count>=2;
            usageCompare.Visibility=usageChartToggle.Visibility=state.ComparisonOpen?Visibility.Collapsed:Visibility.Visible;
            if(statisticsSearch!=null) statisticsSearch.IsEnabled=!state.ComparisonOpen;
            // Today is taken as the calendar date at UTC+8, whatever the machine's time zone.
            DateTime today=DateTime.UtcNow.AddHours(8).Date;
            foreach(KeyValuePair<int, Button> preset in usagePresets) {
                // A preset is lit only when the applied range is exactly its window ending today:
                // for 7 days, start must be today minus 6 and end today, both as yyyy-MM-dd text.
                bool selected=state.AppliedStart==today.AddDays(1-preset.Key).ToString("yyyy-MM-dd")&&state.AppliedEnd==today.ToString("yyyy-MM-dd");
                preset.Value.Background=selected?B("#10DFBF80"):Brushes.Transparent;
                preset.Value.Foreground=selected?ElectronDesktopTheme.Gold:LadderQuiet;
                preset.Value.BorderBrush=selected?B("#50DFBF80"):Brushes.Transparent;
                preset.Value.BorderThickness=new Thickness(selected?1:0);
            }
        }
        /// <summary>
        /// Parses through invariant text so numbers, numeric strings and boxed decimals all work,
        /// then formats with no decimals and the UI culture's grouping, e.g. 12345 becomes 12,345
        /// where commas group; null or unparsable input shows a dash.
        /// </summary>
        private static string UsageNumber(object value) { decimal n; return value==null || !decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out n)?"—":n.ToString("N0", L.Culture); }
        /// <summary>
        /// Re-renders while keeping whatever scroll position the report currently has.
        /// </summary>
        private void RenderDesktopUsageRows(bool abilities, StatisticsMemory state, bool reset) {
            RenderUsageAtOffset(abilities, state, reset, reportScroll.VerticalOffset);
        }
        /// <summary>
        /// Rebuilds the list from state: sorts, filters into usageMatched, then either shows the
        /// comparison view or the header and row list, and finally scrolls to the top or back to
        /// offset.
        /// </summary>
        private void RenderUsageAtOffset(bool abilities, StatisticsMemory state, bool reset, double offset) {
            if(state.Rows==null) return;
            content.Children.Clear();
            statisticsGrids.Clear();
            usageChecks.Clear();
            string kind=abilities?"abilities":"heroes", key=abilities?"ability":"hero";
            // Sorting by identifier orders by the displayed catalog name using a culture-aware,
            // case-insensitive comparer; every other key goes to SortStatistics.
            IEnumerable<IDictionary<string, object>> sorted=state.Sort=="identifier"?(state.Descending
                ?state.Rows.OrderByDescending(r => QueryGameCatalog.Name(kind, V(r, key)), StringComparer.Create(L.Culture, true))
                :state.Rows.OrderBy(r => QueryGameCatalog.Name(kind, V(r, key)), StringComparer.Create(L.Culture, true))):SortStatistics(state.Rows, state.Sort, state.Descending, key);
            string needle=state.Search.Trim();
            // A row is kept when its valid count reaches MinimumValid and the trimmed search is
            // empty or found in the display name (culture-aware, ignoring case) or in the raw
            // identifier (ordinal, ignoring case), so typing an ID also matches.
            usageMatched=sorted.Where(row => Int(Get(row, "valid"))>=state.MinimumValid && (needle.Length==0 || L.Culture.CompareInfo.IndexOf(QueryGameCatalog.Name(kind, V(row, key)), needle, CompareOptions.IgnoreCase)>=0 || V(row, key).IndexOf(needle, StringComparison.OrdinalIgnoreCase)>=0)).ToArray();
            statisticsRows=usageMatched.Length;
            // Comparison mode skips the list entirely but still refreshes the chart and footer
            // from the freshly filtered set.
            if(state.ComparisonOpen) {
                BuildUsageComparison(abilities, state);
                UpdateUsageChart(abilities, state);
                UpdateUsageFooter(state);
                return;
            }
            statisticsColumnHeader=UsageGrid();
            statisticsColumnHeader.Height=40;
            statisticsColumnHeader.Background=B("#191A1F");
            string[] headers=new[]{abilities?"技能":"英雄","出场次数","出场占比","胜利 / 有效人次","胜率"};
            string[] sortKeys=new[]{"identifier","appearances","pickRate","valid","winRate"};
            for(int i=0;i<5;i++) {
                int captured=i;
                string sortKey=sortKeys[i];
                Button header=CompetitiveAction(headers[i], ()=>{
                    // Clicking the active column flips direction; a newly chosen column starts
                    // ascending for the name column and descending for the numeric ones.
                    state.Descending=state.Sort==sortKey?!state.Descending:sortKey!="identifier";
                    state.Sort=sortKey;
                    RenderDesktopUsageRows(abilities, state, true);
                    return Task.FromResult(false);
                }, null);
                // Screen readers hear the header name plus the current direction only on the
                // active sort column.
                AutomationProperties.SetName(header, state.Sort==sortKey?L.F("{0}，当前{1}", L.T(headers[i]), L.T(state.Descending?"降序":"升序")):L.T(headers[i]));
                header.Tag="statistics-sort-"+sortKey;
                header.Padding=new Thickness(6, 2, 6, 2);
                header.MinHeight=header.Height=28;
                header.FontSize=12;
                header.HorizontalAlignment=i==0?HorizontalAlignment.Left:HorizontalAlignment.Center;
                StackPanel caption=new StackPanel{Orientation=Orientation.Horizontal};
                caption.Children.Add(T(L.T(headers[i]), 12, state.Sort==sortKey?ElectronDesktopTheme.Gold:LadderQuiet, false));
                FrameworkElement arrow=LauncherGlyphs.Create(state.Sort!=sortKey?"sort":state.Descending?"sort-down":"sort-up", 14, LadderQuiet);
                arrow.Margin=new Thickness(4, 0, 0, 0);
                caption.Children.Add(arrow);
                header.Content=caption;
                header.Foreground=state.Sort==sortKey?ElectronDesktopTheme.Gold:LadderQuiet;
                header.Background=state.Sort==sortKey?B("#15DFBF80"):Brushes.Transparent;
                // The pick-share header is shortened to 24 and stacked with a relative-heat
                // caption, so the stack, not the button, is placed in the column.
                if(i==2) {
                    header.MinHeight=header.Height=24;
                    StackPanel aligned=new StackPanel{HorizontalAlignment=HorizontalAlignment.Center, VerticalAlignment=VerticalAlignment.Center};
                    aligned.Children.Add(header);
                    aligned.Children.Add(T(L.T("相对热度"), 11, LadderQuiet, false));
                    Grid.SetColumn(aligned, captured);
                    statisticsColumnHeader.Children.Add(aligned);
                } else {
                    Grid.SetColumn(header, captured);
                    statisticsColumnHeader.Children.Add(header);
                }
            }
            FrameworkElement headerColumns=LauncherGlyphs.Create("columns", 16, LadderQuiet);
            Grid.SetColumn(headerColumns, 5);
            statisticsColumnHeader.Children.Add(headerColumns);
            content.Children.Add(statisticsColumnHeader);
            // Rows switch to the compact 60 pixel height at 1200 pixels wide or less.
            bool compact=ActualWidth<=1200;
            double rowHeight=compact?60:68;
            // The largest pick rate among matched rows, or 0 when nothing matched, is given to
            // UsageRate for every row so bars share one scale.
            decimal maximum=usageMatched.Select(row=>DecimalValue(Get(row, "pickRate"))).DefaultIfEmpty(0M).Max();
            // ViewportRows receives the scroll viewer, the content panel and a fixed row height;
            // CreateRow builds one row's Border and ReleaseRow undoes the registrations CreateRow
            // made for it.
            usageRows=new ViewportRows(reportScroll, content, rowHeight) {
                CreateRow=delegate(object raw, int index) {
                    IDictionary<string, object> row=(IDictionary<string, object>)raw;
                    Grid stats=UsageGrid();
                    // The row dictionary is kept on the grid's Tag so ReleaseRow can recover the
                    // identifier later.
                    stats.Tag=row;
                    string identifier=V(row, key), name=QueryGameCatalog.Name(kind, identifier);
                    Grid identity=new Grid();
                    identity.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
                    identity.ColumnDefinitions.Add(new ColumnDefinition());
                    identity.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
                    // Ability icons are square, 42 or 46 pixels; hero images are wider at 76 or 88
                    // with height w*0.565, so 88 gives 49.72, passed as 49 to Picture.
                    double w=abilities?(compact?42:46):(compact?76:88), h=abilities?(w):(w*0.565);
                    FrameworkElement icon=Picture(kind, identifier, (int)w, (int)h);
                    if(icon!=null) {
                        // Border icons lose their border and get a clip with 5 pixel rounded
                        // corners matching the computed size.
                        if(icon is Border) { ((Border)icon).BorderThickness=new Thickness(0); ((Border)icon).Clip=new RectangleGeometry(new Rect(0, 0, w, h), 5, 5); }
                        icon.Margin=new Thickness(0, 0, compact?10:RailGap, 0);
                        identity.Children.Add(icon);
                    }
                    TextBlock nameText=T(name, compact?15:16, ElectronDesktopTheme.Ink, false);
                    nameText.TextWrapping=TextWrapping.Wrap;
                    Grid.SetColumn(nameText, 1);
                    identity.Children.Add(nameText);
                    FrameworkElement chevron=LauncherGlyphs.Create("chevron-right", 14, LadderQuiet);
                    chevron.Margin=new Thickness(10, 0, 0, 0);
                    Grid.SetColumn(chevron, 2);
                    identity.Children.Add(chevron);
                    Button trigger=CompetitiveAction(name, () => Task.FromResult(false), null);
                    trigger.Content=identity;
                    trigger.Height=double.NaN;
                    trigger.MinHeight=0;
                    trigger.VerticalAlignment=VerticalAlignment.Stretch;
                    trigger.HorizontalContentAlignment=HorizontalAlignment.Stretch;
                    trigger.Padding=new Thickness(14, 0, 10, 0);
                    // Clicking the name cell opens details for that row, passing the button as the
                    // anchor.
                    trigger.Click+=(sender, e)=>OpenUsageDetails(trigger, abilities, state, row);
                    Grid.SetColumn(trigger, 0);
                    stats.Children.Add(trigger);
                    UsageCell(stats, T(UsageNumber(Get(row, "appearances")), 16, ElectronDesktopTheme.Ink, false), 1);
                    UsageCell(stats, UsageComparisonRate(Get(row, "pickRate"), maximum, ElectronDesktopTheme.Gold), 2);
                    UsageCell(stats, T(UsageNumber(Get(row, "wins"))+" / "+UsageNumber(Get(row, "valid")), 16, ElectronDesktopTheme.Ink, false), 3);
                    UsageCell(stats, T(Percent(Get(row, "winRate")), 18, ElectronDesktopTheme.Ink, false), 4);
                    // A checkbox stays enabled when its entry is already selected or fewer than
                    // three are selected, which enforces the three-entry cap on the list side.
                    CheckBox check=new CheckBox{Style=ElectronDesktopTheme.Style("Checkbox"), IsChecked=state.Selected.Contains(identifier), IsEnabled=state.Selected.Contains(identifier) || state.Selected.Count<3, HorizontalAlignment=HorizontalAlignment.Center, VerticalAlignment=VerticalAlignment.Center, ToolTip=L.T("选择对比")+" · "+name};
                    AutomationProperties.SetName(check, L.T("选择对比")+" · "+name);
                    check.Click += delegate { ToggleUsageSelection(identifier, state); };
                    Grid.SetColumn(check, 5);
                    stats.Children.Add(check);
                    // Keyed by identifier so ToggleUsageSelection and ReleaseRow can reach the
                    // live checkbox of a visible row.
                    usageChecks[identifier]=check;
                    // Selected rows get a tinted background.
                    return new Border{Height=rowHeight, Child=stats, BorderBrush=B("#07FFFFFF"), BorderThickness=new Thickness(0, 0, 0, 1), Background=state.Selected.Contains(identifier)?B("#15DFBF80"):Brushes.Transparent};
                },
                ReleaseRow=delegate(FrameworkElement element) {
                    // Relies on the shape CreateRow returns: a Border whose Child is the stats
                    // Grid tagged with its row dictionary.
                    Grid stats=(Grid)((Border)element).Child;
                    statisticsGrids.Remove(stats);
                    string identifier=V((IDictionary<string, object>)stats.Tag, key);
                    usageChecks.Remove(identifier);
                }
            };
            content.Children.Add(usageRows);
            usageRows.SetItems(usageMatched.Cast<object>());
            // Distinguishes no data at all from data that the search or minimum valid count
            // filtered out.
            usageEmpty=T(L.T(state.Rows.Length==0?"暂无统计数据":abilities?"没有匹配的技能":"没有匹配的英雄"), 14, LadderQuiet, false);
            usageEmpty.Margin=new Thickness(16, 70, 16, 40);
            usageEmpty.TextAlignment=TextAlignment.Center;
            usageEmpty.Visibility=usageMatched.Length==0?Visibility.Visible:Visibility.Collapsed;
            content.Children.Add(usageEmpty);
            // The clear-filters button appears only when filters hid everything; it zeroes
            // MinimumValid, empties the search and re-renders from the top.
            if(usageMatched.Length==0 && (state.MinimumValid>0 || needle.Length>0)) {
                Button clearFilters=CompetitiveAction("清除筛选", ()=>{state.MinimumValid=0;state.Search="";statisticsSearch.Clear();RenderDesktopUsageRows(abilities, state, true);return Task.FromResult(false);}, null);
                clearFilters.HorizontalAlignment=HorizontalAlignment.Center;
                content.Children.Add(clearFilters);
            }
            UpdateUsageChart(abilities, state);
            UpdateUsageFooter(state);
            ApplyFrozenColumns();
            // Captured so the restore predicate can tell whether this render is still the one on
            // screen.
            ViewportRows rendered=usageRows;
            // A reset, such as a new sort or search, always returns to the top.
            if(reset) {
                reportScroll.ScrollToTop();
                return;
            }
            // The saved offset is restored only while the same page is showing, this row list is
            // still in content and current, and comparison has not opened.
            RestoreQueryReadingPosition(rendered, offset, () =>
                page == (abilities ? 3 : 2) && ReferenceEquals(rendered.Parent, content) && ReferenceEquals(usageRows, rendered) && !state.ComparisonOpen);
        }
        /// <summary>
        /// Same parsing as UsageNumber but yields 0 for null or unparsable values, so missing pick
        /// rates sort and scale as zero.
        /// </summary>
        private static decimal DecimalValue(object value){decimal n;return value==null||!decimal.TryParse(Convert.ToString(value,CultureInfo.InvariantCulture),NumberStyles.Number,CultureInfo.InvariantCulture,out n)?0M:n;}
        /// <summary>
        /// Column 3 uses BodyInset as its left margin while other columns use 12; text cells are
        /// centered and every cell is vertically centered.
        /// </summary>
        private static void UsageCell(Grid row, FrameworkElement element, int column){element.Margin=new Thickness(column==3?BodyInset:12, 0, 12, 0);element.VerticalAlignment=VerticalAlignment.Center;if(element is TextBlock)((TextBlock)element).TextAlignment=TextAlignment.Center;Grid.SetColumn(element, column);row.Children.Add(element);}
    }
}
