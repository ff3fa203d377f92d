/*
 * The wallet page's balance row with its store button, and the search over the recharge rows
 * already loaded.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace SelreRa
{
    internal sealed partial class RecordsWorkspace : Grid
    {
        /// <summary>
        /// The balance row at the top of the wallet page; the store button sits on its right and
        /// the caller fills in the balance.
        /// </summary>
        DockPanel BuildWalletSummary(int request)
        {
            DockPanel balance = new DockPanel { Margin = new Thickness(16), LastChildFill = true };
            walletStore = Action("商店", OpenWalletStoreAsync);
            walletStore.VerticalAlignment = VerticalAlignment.Center;
            walletStore.Margin = new Thickness(12, 0, 0, 0);
            walletStore.IsEnabled = libraryController != null && !libraryController.LibraryPreview;
            DockPanel.SetDock(walletStore, Dock.Right);
            balance.Children.Add(walletStore);
            content.Children.Add(balance);
            return balance;
        }

        /// <summary>A search box over the loaded recharge rows, with a line telling how many match.</summary>
        void BuildWalletSearch()
        {
            walletSearch = new TextBox { Style = ElectronDesktopTheme.Style("Input"), MaxLength = 120, Margin = new Thickness(16, 0, 16, 4) };
            AutomationProperties.SetName(walletSearch, L.T("搜索充值记录"));
            walletSearch.TextChanged += delegate { FilterRechargeRows(); };
            dataHeader.Children.Add(walletSearch);
            walletFilterResult = T("", 12, Muted);
            walletFilterResult.Margin = new Thickness(16, 0, 16, 8);
            dataHeader.Children.Add(walletFilterResult);
        }

        /// <summary>
        /// Shows only the rows whose displayed time, amounts or order number contain the search
        /// text, ignoring case; an empty search shows every row.
        /// </summary>
        void FilterRechargeRows()
        {
            if (rechargeList == null || walletSearch == null) return;
            string text = walletSearch.Text.Trim();
            int shown = 0, total = 0;
            foreach (Border row in rechargeList.Children.OfType<Border>())
            {
                WalletOrderRow order = row.Tag as WalletOrderRow;
                if (order == null) continue;
                total++;
                bool match = text.Length == 0 || order.Values.Any(value => value != null && value.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
                row.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                if (match) shown++;
            }
            walletFilterResult.Text = text.Length == 0 ? "" : L.F("{0} / {1}", shown, total);
        }
    }
}
