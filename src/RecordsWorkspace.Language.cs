/*
 * The header's language entry beside the account entry, and opening a settings category from the
 * workspace. The entry shows the current language; its menu passes the choice to the controller,
 * which relocalizes the launcher and this workspace.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace SelreRa
{
    internal sealed partial class RecordsWorkspace : Grid
    {
        /// <summary>
        /// Builds the header's language entry and opens settings categories from the workspace.
        /// AttachLanguage must run first, because the menu and AdaptLanguageEntry return early
        /// while languageController or languageEntry is still null. The menu lists LanguageCodes in
        /// this order, checks the normalized current preference, and passes any different choice to
        /// the controller's ShellLanguage.
        /// </summary>
        static readonly string[] LanguageCodes = { "auto", "zh", "en", "ru" };

        /// <summary>
        /// Remembers the controller the language menu reports to, builds the entry once and
        /// refreshes its label for the current language.
        /// </summary>
        void AttachLanguage(MainForm controller)
        {
            languageController = controller;
            // The entry is built only on the first call; later calls reuse it and only refresh the
            // label, tooltip and automation name below.
            if (languageEntry == null)
            {
                // The click handler opens the menu and returns an already completed task.
                languageEntry = Action("语言", delegate { OpenLanguageMenu(); return Task.FromResult(false); });
                languageEntry.Template = LauncherGlyphs.QuietTemplate();
                languageEntry.Background = languageEntry.BorderBrush = Brushes.Transparent;
                languageEntry.MinWidth = languageEntry.MinHeight = 0;
                languageEntry.Height = 36;
                languageEntry.Padding = new Thickness(6, 0, 6, 0);
                StackPanel content = new StackPanel { Orientation = Orientation.Horizontal };
                languageGlobe = LauncherGlyphs.Create("language", 16, Muted);
                languageLabel = T("", 12, Ink, false);
                languageLabel.Margin = new Thickness(5, 0, 0, 0);
                languageLabel.VerticalAlignment = VerticalAlignment.Center;
                languageArrow = LauncherGlyphs.Create("chevron", 10, Muted);
                languageArrow.Margin = new Thickness(5, 0, 0, 0);
                content.Children.Add(languageGlobe);
                content.Children.Add(languageLabel);
                content.Children.Add(languageArrow);
                languageEntry.Content = content;
                // The cast requires accountEntry to sit in a StackPanel; inserting at its index
                // places the language entry just before it.
                StackPanel account = (StackPanel)accountEntry.Parent;
                account.Children.Insert(account.Children.IndexOf(accountEntry), languageEntry);
            }
            // The preference is normalized first, so "en" shows "English", while "auto" or any
            // unlisted code shows the localized auto-detect text.
            languageLabel.Text = LanguageName(L.Normalize(controller.ShellPreferredLanguage));
            languageEntry.ToolTip = L.T("语言");
            AutomationProperties.SetName(languageEntry, L.T("语言"));
        }

        static string LanguageName(string code)
        {
            return code == "zh" ? "简体中文" : code == "en" ? "English" : code == "ru" ? "Русский" : L.T("自动检测");
        }

        void OpenLanguageMenu()
        {
            if (languageController == null) return;
            // A new menu is created each time it opens, so the check mark reflects the preference
            // at that moment.
            languageMenu = LauncherGlyphs.CreateMenu();
            languageMenu.PlacementTarget = languageEntry;
            languageMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            string current = L.Normalize(languageController.ShellPreferredLanguage);
            foreach (string code in LanguageCodes)
            {
                string choice = code;
                MenuItem item = new MenuItem { Header = LanguageName(code), IsCheckable = true, IsChecked = code == current };
                // The preference is read again at click time, so choosing the language already in
                // effect makes no call.
                item.Click += delegate { if (choice != L.Normalize(languageController.ShellPreferredLanguage)) languageController.ShellLanguage(choice); };
                languageMenu.Items.Add(item);
            }
            languageMenu.IsOpen = true;
        }

        /// <summary>In the launcher view the entry shrinks to its globe, like the account entry.</summary>
        void AdaptLanguageEntry(bool launcher)
        {
            // Until AttachLanguage has built the entry there is nothing to adapt.
            if (languageEntry == null) return;
            languageLabel.Visibility = languageArrow.Visibility = launcher ? Visibility.Collapsed : Visibility.Visible;
        }

        internal Task OpenSettingsCategory(string category)
        {
            ShowLauncher(true);
            // Without a launcher surface the launcher is still shown but no category is selected;
            // the task always completes with true.
            if (launcherSurface != null) launcherSurface.SelectSettingsCategory(category);
            return Task.FromResult(true);
        }
    }
}
