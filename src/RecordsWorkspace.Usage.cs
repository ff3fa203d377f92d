/*
 * The hero and ability statistics pages' popups: one shared placement for the workspace's
 * statistics and ladder popups, a row's details, how the figures are counted, and the date and
 * sample filter; and selecting rows for comparison.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace SelreRa
{
    internal sealed partial class RecordsWorkspace : Grid
    {
        /// <summary>
        /// Opens panel in a popover under target (the anchor when null), closing the one open
        /// before; the popup is kept in usagePopup until it closes, and focus then returns to the
        /// anchor.
        /// </summary>
        void ShowUsagePopup(Button anchor, StackPanel panel, int width, FrameworkElement target, int offset = 0)
        {
            if (usagePopup != null) usagePopup.IsOpen = false;
            Popup popup = new Popup { PlacementTarget = target ?? anchor, Placement = PlacementMode.Bottom, VerticalOffset = offset, StaysOpen = false, AllowsTransparency = true };
            Border surface = DesktopOverlay.Surface(panel, width, true);
            KeyboardNavigation.SetTabNavigation(surface, KeyboardNavigationMode.Cycle);
            ModernControls.ConfigureText(surface);
            surface.PreviewKeyDown += delegate(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) { e.Handled = true; popup.IsOpen = false; } };
            RoutedEventHandler unload = delegate { popup.IsOpen = false; };
            anchor.Unloaded += unload;
            popup.Closed += delegate
            {
                anchor.Unloaded -= unload;
                if (usagePopup == popup) usagePopup = null;
                if (anchor.IsVisible && anchor.IsEnabled) anchor.Focus();
            };
            usagePopup = popup;
            popup.Child = surface;
            popup.IsOpen = true;
        }

        /// <summary>A hero's or ability's figures for the range shown, in a popover at its name.</summary>
        void OpenUsageDetails(Button anchor, bool abilities, StatisticsMemory state, IDictionary<string, object> row)
        {
            string kind = abilities ? "abilities" : "heroes", identifier = V(row, abilities ? "ability" : "hero");
            StackPanel panel = new StackPanel();
            DockPanel header = new DockPanel();
            FrameworkElement picture = Picture(kind, identifier, abilities ? 42 : 58, 42);
            picture.Margin = new Thickness(0, 0, 10, 0);
            DockPanel.SetDock(picture, Dock.Left);
            header.Children.Add(picture);
            TextBlock name = T(QueryGameCatalog.Name(kind, identifier), 17, Ink, true);
            name.TextWrapping = TextWrapping.Wrap;
            header.Children.Add(name);
            panel.Children.Add(header);
            string[] keys = { "appearances", "pickRate", "wins", "valid", "winRate" };
            string[] labels = { "参与人次", "选取率", "胜利人次", "有效人次", "胜率" };
            for (int i = 0; i < keys.Length; i++)
            {
                DockPanel line = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
                TextBlock value = T(keys[i] == "pickRate" || keys[i] == "winRate" ? Percent(Get(row, keys[i])) : UsageNumber(Get(row, keys[i])), 14, Ink, true);
                DockPanel.SetDock(value, Dock.Right);
                line.Children.Add(value);
                line.Children.Add(T(L.T(labels[i]), 13, LadderQuiet, false));
                panel.Children.Add(line);
            }
            TextBlock range = T((state.AppliedStart ?? state.StartDate) + " – " + (state.AppliedEnd ?? state.EndDate), 12, LadderQuiet, false);
            range.Margin = new Thickness(0, 10, 0, 0);
            panel.Children.Add(range);
            ShowUsagePopup(anchor, panel, 320, null);
        }

        /// <summary>How the statistics are counted; a second click while it is open closes it.</summary>
        void OpenUsageInformation(Button info, StatisticsMemory state)
        {
            if (usagePopup != null && Equals(usagePopup.Tag, "statistics-info")) { usagePopup.IsOpen = false; return; }
            StackPanel panel = new StackPanel();
            panel.Children.Add(T("统计口径", 12, Ink, true));
            panel.Children.Add(T(L.T("参与人次指六个位置的选择事件，不是人数。") + "\n" + L.T("有效人次会按唯一比赛、玩家和位置去重。") + "\n" + L.T("胜率 = 胜利人次 ÷ 有效人次。"), 11.5, LadderQuiet, false));
            ShowUsagePopup(info, panel, 320, null);
            usagePopup.Tag = "statistics-info";
        }

        /// <summary>
        /// The date range and the minimum valid count. Dates are edited in the page's memory and
        /// read only when applied; the minimum filters the rows already loaded at once.
        /// </summary>
        void OpenUsageFilters(Button anchor, bool abilities, StatisticsMemory state)
        {
            UsageFilterContext filter = new UsageFilterContext { workspace = this, abilities = abilities, state = state };
            StackPanel panel = new StackPanel();
            panel.Children.Add(T(L.T("日期与样本"), 16, Ink, true));
            filter.start = DateField("开始日期", state.StartDate, filter.StartDateChanged);
            filter.end = DateField("结束日期", state.EndDate, filter.EndDateChanged);
            panel.Children.Add(filter.start);
            panel.Children.Add(filter.end);
            panel.Children.Add(T(L.T("最少有效人次"), 12, LadderQuiet, false));
            filter.choices = new ComboBox { Style = ElectronDesktopTheme.Style("Select"), SelectedValuePath = "Tag", Margin = new Thickness(0, 4, 0, 0) };
            foreach (int minimum in new[] { 0, 10, 30, 100 })
                filter.choices.Items.Add(new ComboBoxItem { Tag = minimum, Content = minimum == 0 ? L.T("全部") : "≥ " + minimum.ToString(CultureInfo.InvariantCulture) });
            filter.choices.SelectedValue = state.MinimumValid;
            filter.choices.SelectionChanged += filter.MinimumValidChanged;
            AutomationProperties.SetName(filter.choices, L.T("最少有效人次"));
            panel.Children.Add(filter.choices);
            filter.datesNote = T("", 12, Loss, false);
            filter.datesNote.TextWrapping = TextWrapping.Wrap;
            filter.datesNote.Margin = new Thickness(0, 8, 0, 0);
            panel.Children.Add(filter.datesNote);
            Button apply = CompetitiveAction("应用", filter.ReloadDesktopUsageAsync, null);
            apply.HorizontalAlignment = HorizontalAlignment.Left;
            apply.Margin = new Thickness(0, 10, 0, 0);
            panel.Children.Add(apply);
            ShowUsagePopup(anchor, panel, 320, null);
        }

        /// <summary>A labelled date box with a calendar button; the box is kept in the panel's Tag.</summary>
        StackPanel DateField(string label, string value, TextChangedEventHandler changed)
        {
            StackPanel field = new StackPanel { Margin = new Thickness(0, 10, 0, 8) };
            field.Children.Add(T(L.T(label), 12, LadderQuiet, false));
            DockPanel row = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            TextBox box = new TextBox { Text = value ?? "", Style = ElectronDesktopTheme.Style("Input"), MaxLength = 10 };
            AutomationProperties.SetName(box, L.T(label));
            Button calendar = CompetitiveAction("选择日期", () => { OpenCalendar(box); return System.Threading.Tasks.Task.FromResult(false); }, "calendar");
            calendar.Width = 34;
            calendar.Content = LauncherGlyphs.Create("calendar", 16, LadderQuiet);
            DockPanel.SetDock(calendar, Dock.Right);
            row.Children.Add(calendar);
            row.Children.Add(box);
            field.Children.Add(row);
            field.Tag = box;
            box.TextChanged += changed;
            return field;
        }

        /// <summary>
        /// Adds or removes a row from the comparison, at most three; every visible checkbox then
        /// shows the new selection and the footer the new count.
        /// </summary>
        void ToggleUsageSelection(string identifier, StatisticsMemory state)
        {
            if (!state.Selected.Remove(identifier) && state.Selected.Count < 3) state.Selected.Add(identifier);
            foreach (KeyValuePair<string, CheckBox> check in usageChecks)
            {
                bool selected = state.Selected.Contains(check.Key);
                check.Value.IsChecked = selected;
                check.Value.IsEnabled = selected || state.Selected.Count < 3;
            }
            UpdateUsageFooter(state);
        }
    }
}
