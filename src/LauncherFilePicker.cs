/*
 * Shows a modal file browser as an overlay inside a host Grid and hands back the chosen full path,
 * or null on cancel, through a task. Show resolves a start folder and the drive list on worker
 * threads. Navigate lists folders and matching files in the background. Confirm checks the typed
 * name, then checks the disk, and in save mode may ask a second time before Finish tears the
 * overlay down and completes the task. The shared epoch counter, the closed flag and the
 * navigating and validating flags decide which async results still apply and which controls are
 * enabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SelreRa
{
    internal static class LauncherFilePicker
    {
        /// <summary>
        /// Must run on the host grid's dispatcher thread, because VerifyAccess throws anywhere
        /// else. Each grid holds one picker at a time: a picker that is still open is finished with
        /// null first, so its caller sees a cancel before the new picker is registered. The task
        /// result is null whenever the user cancels or the picker is closed from outside.
        /// </summary>
        internal static Task<string> ShowAsync(Grid root, string current, bool saving, string suggestedName)
        {
            if (root == null) throw new ArgumentNullException("root");
            root.Dispatcher.VerifyAccess();
            Picker previous;
            // Finish removes the previous picker from active, which is why the Add below never
            // meets a duplicate key.
            if (active.TryGetValue(root, out previous)) previous.Finish(null);
            var picker = new Picker(root, saving);
            active.Add(root, picker);
            picker.Show(current, suggestedName);
            return picker.Result.Task;
        }

        /// <summary>
        /// Maps each host grid to its open picker. It is only touched on the UI thread, and Finish
        /// removes the entry.
        /// </summary>
        private static readonly Dictionary<Grid, Picker> active = new Dictionary<Grid, Picker>();
        /// <summary>
        /// One row of the list. Directory chooses the icon and sorts folders ahead of files; the
        /// item template binds Name, FullPath and Icon.
        /// </summary>
        private sealed class Entry { public string Name { get; set; } public string FullPath { get; set; } public bool Directory { get; set; } public string Icon { get { return LauncherGlyphs.GeometryFor(Directory ? "folder" : "document"); } } }
        /// <summary>
        /// The result of one background read. Directory is the normalized full path that was
        /// actually listed.
        /// </summary>
        private sealed class Listing { internal string Directory; internal List<Entry> Entries; }
        private sealed class Picker
        {
            private static readonly Brush Ground = ElectronDesktopTheme.Ground;
            private static readonly Brush Ink = ElectronDesktopTheme.Ink;
            private static readonly Brush Muted = ElectronDesktopTheme.Muted;
            private static readonly Brush Line = ElectronDesktopTheme.Line;
            private static readonly Brush Gold = ElectronDesktopTheme.Gold;
            private readonly Grid root;
            private readonly bool saving;
            private readonly Grid overlay = new Grid();
            private readonly Border panel;
            private readonly Grid body = new Grid();
            private readonly Border overwrite;
            private readonly TextBox address;
            private readonly TextBox filename;
            private readonly ListBox files;
            private readonly TextBlock notice;
            private readonly TextBlock overwriteText;
            private readonly Button accept;
            private readonly Button parent;
            private readonly WrapPanel drives;
            private readonly Window owner;
            private readonly IInputElement previousFocus;
            /// <summary>
            /// Cancelled by Finish, so a folder enumeration still running stops at its next entry.
            /// </summary>
            private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
            /// <summary>
            /// The last folder listed successfully. It is empty before the first listing and after
            /// a failed read, and an empty value disables accept and the parent button.
            /// </summary>
            private string directory = "";
            /// <summary>
            /// The extension required in save mode. Show takes it from the suggested name and falls
            /// back to .txt when that name has none.
            /// </summary>
            private string extension = ".txt";
            /// <summary>
            /// The candidate path waiting for a second confirmation. It is null whenever the
            /// overwrite panel is hidden.
            /// </summary>
            private string pendingOverwrite;
            /// <summary>
            /// Raised by every Navigate and by Finish. Async continuations compare the value they
            /// saved with the current one and drop stale results. For example, navigating to A sets
            /// 1, then to B sets 2, and A's listing arriving with token 1 is thrown away.
            /// </summary>
            private int epoch;
            private bool closed;
            private bool navigating;
            private bool validating;
            /// <summary>
            /// The disk check Confirm awaits. It returns -1 for unusable, 0 for a missing file and
            /// 1 for an existing file.
            /// </summary>
            private Func<string,string,Task<int>> validatePath = ValidatePathAsync;
            /// <summary>
            /// Completed exactly once, by Finish through TrySetResult.
            /// </summary>
            internal readonly TaskCompletionSource<string> Result = new TaskCompletionSource<string>();
            /// <summary>
            /// Captures the window and the focused element before the overlay takes focus, so
            /// Finish can give focus back later.
            /// </summary>
            internal Picker(Grid root, bool saving)
            {
                this.root = root;
                this.saving = saving;
                owner = Window.GetWindow(root);
                previousFocus = Keyboard.FocusedElement;
                overlay.Background = ElectronDesktopTheme.DialogScrim; overlay.Focusable = true; overlay.Tag = "launcher-file-picker"; ModernControls.ConfigureText(overlay); overlay.Margin = new Thickness(0);
                overlay.UseLayoutRounding = true; overlay.SnapsToDevicePixels = true;
                // Cycling Tab and Ctrl+Tab inside a focus scope keeps keyboard focus within the
                // overlay while it is open.
                KeyboardNavigation.SetTabNavigation(overlay, KeyboardNavigationMode.Cycle);
                KeyboardNavigation.SetControlTabNavigation(overlay, KeyboardNavigationMode.Cycle);
                FocusManager.SetIsFocusScope(overlay, true);
                panel = DesktopOverlay.Surface(body, double.NaN, false); panel.Margin = new Thickness(24); panel.MaxWidth = 980; panel.MaxHeight = 680; panel.HorizontalAlignment = HorizontalAlignment.Stretch; panel.VerticalAlignment = VerticalAlignment.Stretch; overlay.Children.Add(panel);
                // Row 3, the list workspace, is the only star row, so it takes all the height the
                // auto rows leave over.
                for (int i=0; i<7; i++) body.RowDefinitions.Add(new RowDefinition { Height = i == 3 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
                var heading = new DockPanel { Margin=new Thickness(0,0,0,20) };
                var close = Button("取消","close",delegate{ Finish(null); }); close.Width=42; close.Template=LauncherGlyphs.QuietTemplate(); close.Content=LauncherGlyphs.Create("close",18,Ink); close.Padding=new Thickness(8); DockPanel.SetDock(close,Dock.Right); heading.Children.Add(close);
                var title = DesktopOverlay.Title(L.T(saving?"导出诊断日志":"选择 Steam 客户端")); title.VerticalAlignment=VerticalAlignment.Center; heading.Children.Add(title); Put(heading,0);
                var navigation = new Grid { Margin=new Thickness(0,0,0,10) };
                navigation.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto}); navigation.ColumnDefinitions.Add(new ColumnDefinition()); navigation.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
                parent = Button("上一级","folder",Up); parent.Margin=new Thickness(0,0,8,0); parent.MinWidth=92; navigation.Children.Add(parent);
                address = Input("文件夹路径","folder"); Grid.SetColumn(address,1); navigation.Children.Add(address);
                var navigate = Button("前往","chevron",delegate{ Navigate(address.Text); }); navigate.Margin=new Thickness(8,0,0,0); Grid.SetColumn(navigate,2); navigation.Children.Add(navigate); Put(navigation,1);
                address.KeyDown += delegate(object sender,KeyEventArgs e){ if(e.Key==Key.Return){ e.Handled=true; Navigate(address.Text);} };
                // Any edit to the address clears a pending overwrite and re-evaluates SetBusy.
                // Accept stays disabled until the text matches the listed folder again.
                address.TextChanged += delegate{ ClearOverwrite(); SetBusy(); };
                drives=new WrapPanel{ Orientation=Orientation.Vertical, Margin=new Thickness(8,12,8,12) };
                files=new ListBox{ Background=Brushes.Transparent, Foreground=Ink, BorderThickness=new Thickness(0), Padding=new Thickness(0), FontSize=14, ItemContainerStyle=(Style)System.Windows.Markup.XamlReader.Parse("<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ListBoxItem'><Setter Property='HorizontalContentAlignment' Value='Stretch'/><Setter Property='MinHeight' Value='40'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ListBoxItem'><Border x:Name='row' Background='Transparent' BorderBrush='Transparent' BorderThickness='1' CornerRadius='6' Padding='12,9'><ContentPresenter VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='row' Property='Background' Value='#32333A'/></Trigger><Trigger Property='IsSelected' Value='True'><Setter TargetName='row' Property='Background' Value='#3A342A'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='row' Property='BorderBrush' Value='#DFBF80'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>") };
                AutomationProperties.SetName(files, L.T("文件与文件夹")); ScrollViewer.SetHorizontalScrollBarVisibility(files,ScrollBarVisibility.Disabled); ScrollViewer.SetVerticalScrollBarVisibility(files,ScrollBarVisibility.Auto); VirtualizingPanel.SetIsVirtualizing(files,true); VirtualizingPanel.SetVirtualizationMode(files,VirtualizationMode.Recycling);
                files.Template=(ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ListBox'><Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' Padding='{TemplateBinding Padding}'><ScrollViewer Focusable='False' CanContentScroll='True' HorizontalScrollBarVisibility='Disabled' VerticalScrollBarVisibility='Auto'><ItemsPresenter/></ScrollViewer></Border></ControlTemplate>");
                files.ItemTemplate=(DataTemplate)System.Windows.Markup.XamlReader.Parse("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><DockPanel ToolTip='{Binding FullPath}'><Border Width='36' Height='36' CornerRadius='8' Background='#32333A' Margin='0,0,14,0' VerticalAlignment='Center'><Viewbox Width='20' Height='20'><Path Width='24' Height='24' Data='{Binding Icon}' Stroke='#DFBF80' StrokeThickness='1.6' StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round'/></Viewbox></Border><TextBlock Text='{Binding Name}' Foreground='#F1EEE8' FontSize='15' TextTrimming='CharacterEllipsis' VerticalAlignment='Center'/></DockPanel></DataTemplate>");
                var workspace = new Grid { Margin=new Thickness(0,8,0,0) };
                workspace.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(112)}); workspace.ColumnDefinitions.Add(new ColumnDefinition());
                var locations = new Border{ Background=Brush("#1C1D22"), CornerRadius=new CornerRadius(8), Margin=new Thickness(0,0,16,0), Child=new ScrollViewer{ Content=drives, VerticalScrollBarVisibility=ScrollBarVisibility.Auto, HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled } };
                workspace.Children.Add(locations); files.Margin=new Thickness(0,4,0,4); Grid.SetColumn(files,1); workspace.Children.Add(files); Put(workspace,3);
                // Picking a file copies its name into the file name box; picking a folder leaves
                // the box unchanged.
                files.SelectionChanged += delegate{ var selectedEntry = files.SelectedItem as Entry; if (selectedEntry!=null && !selectedEntry.Directory) filename.Text=selectedEntry.Name; ClearOverwrite(); };
                // Resolving the clicked row with ContainerFromElement means a double click on
                // empty space or on the scrollbar does nothing.
                files.MouseDoubleClick += delegate(object sender,MouseButtonEventArgs e){ var item = ItemsControl.ContainerFromElement(files,e.OriginalSource as DependencyObject) as ListBoxItem; if(item!=null){ e.Handled=true; OpenEntry(item.DataContext as Entry); } };
                files.KeyDown += delegate(object sender,KeyEventArgs e){ if(e.Key==Key.Return){ e.Handled=true; OpenEntry(files.SelectedItem as Entry); } };
                notice = Text(saving ? "选择日志导出位置。" : "仅显示 steam.exe、steamchina.exe 和文件夹。", 12, Muted); notice.Margin=new Thickness(112,8,0,14); Put(notice,4);
                var actions=new Grid();
                actions.RowDefinitions.Add(new RowDefinition{ Height=GridLength.Auto });
                actions.RowDefinitions.Add(new RowDefinition{ Height=GridLength.Auto });
                actions.ColumnDefinitions.Add(new ColumnDefinition());
                actions.ColumnDefinitions.Add(new ColumnDefinition{ Width=GridLength.Auto });
                var fileLabel=Text("文件名",13,Muted); fileLabel.Margin=new Thickness(0,0,0,8);
                Grid.SetColumnSpan(fileLabel,2); actions.Children.Add(fileLabel);
                filename=Input("文件名","document"); filename.Margin=new Thickness(0,0,12,0); filename.TextChanged += delegate{ ClearOverwrite(); }; filename.KeyDown += delegate(object sender,KeyEventArgs e){ if(e.Key==Key.Return){ e.Handled=true; Confirm();} };
                actions.Children.Add(filename); Grid.SetRow(filename,1);
                accept=Button(saving ? "保存到此处" : "选择客户端","check",Confirm); accept.Style=ElectronDesktopTheme.Style("PrimaryButton"); accept.MinWidth=140; Grid.SetColumn(accept,1); Grid.SetRow(accept,1); actions.Children.Add(accept);
                var form=new Border{ Background=Brush("#1C1D22"), Padding=new Thickness(20,16,20,16), CornerRadius=new CornerRadius(8), Child=actions }; Put(form,5);
                overwriteText=Text("",13,Ink); overwriteText.Margin=new Thickness(0,0,0,10);
                var confirmation=new StackPanel(); confirmation.Children.Add(overwriteText);
                var confirmationActions=new StackPanel{ Orientation=Orientation.Horizontal, HorizontalAlignment=HorizontalAlignment.Right };
                var returnButton=Button("返回","close",ClearOverwrite); returnButton.Margin=new Thickness(0,0,10,0); confirmationActions.Children.Add(returnButton);
                var replace=Button("确认覆盖","check",delegate{ ConfirmOverwrite(); }); replace.Foreground=Gold; confirmationActions.Children.Add(replace); confirmation.Children.Add(confirmationActions);
                overwrite=new Border{ Background=Brush("#3A342A"), CornerRadius=new CornerRadius(8), Padding=new Thickness(16), Margin=new Thickness(0,12,0,0), Child=confirmation, Visibility=Visibility.Collapsed }; Put(overwrite,6);
                // Handled in the preview phase on the overlay, so Escape, which cancels, and
                // Alt+Up work whichever child has focus.
                overlay.PreviewKeyDown += delegate(object sender,KeyEventArgs e){ if(e.Key==Key.Escape){ e.Handled=true; Finish(null);} else if(e.Key==Key.Up && (Keyboard.Modifiers & ModifierKeys.Alt)!=0){ e.Handled=true; Up(); } };
                // The closed guard covers a Loaded event that arrives after Finish. If the overlay
                // is unloaded, for example because the host leaves the tree, the picker finishes
                // with null.
                overlay.Loaded += delegate{ if(!closed){ address.Focus(); Keyboard.Focus(address); } }; overlay.Unloaded += Unloaded;
                if(owner!=null) owner.Closed += OwnerClosed;
            }
            /// <summary>
            /// Adds the overlay across every row and column of the host at the highest z-index,
            /// then resolves the start folder off the UI thread. Because the method is async void,
            /// exceptions that are not file errors surface on the dispatcher.
            /// </summary>
            internal async void Show(string current,string suggestedName)
            {
                string[] start=null;
                Func<string[]> getStart=delegate
                {
                    // Surrounding quotes are trimmed and environment variables expanded. Given
                    // "C:\Steam\steam.exe" in quotes, the path is not a folder, so the start
                    // folder is C:\Steam and the preselected name is steam.exe. An empty value
                    // starts in the Personal folder.
                    string full=string.IsNullOrWhiteSpace(current)?Environment.GetFolderPath(Environment.SpecialFolder.Personal):Path.GetFullPath(Environment.ExpandEnvironmentVariables(current.Trim().Trim('"')));
                    bool existing=Directory.Exists(full);
                    string selected=saving ? (string.IsNullOrWhiteSpace(suggestedName)?"CYMETIX-diagnostics.txt":Path.GetFileName(suggestedName)) : (existing?"" : Path.GetFileName(full));
                    // A path with no parent directory falls back to the user profile folder.
                    string parentPath=existing?full:Path.GetDirectoryName(full); if(string.IsNullOrEmpty(parentPath)) parentPath=Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    return new[]{ parentPath, selected };
                };
                Grid.SetRowSpan(overlay,Math.Max(1,root.RowDefinitions.Count)); Grid.SetColumnSpan(overlay,Math.Max(1,root.ColumnDefinitions.Count)); Panel.SetZIndex(overlay,int.MaxValue); root.Children.Add(overlay); address.Focus(); Keyboard.Focus(address);
                try
                {
                    // The extension is set before Navigate because the listing filters on it. The
                    // epoch check skips the initial navigation if the user already navigated while
                    // the start folder was resolving, so their choice is kept.
                    start=await Task.Run(getStart); if(closed) return; if(saving) extension=string.IsNullOrEmpty(Path.GetExtension(start[1]))?".txt":Path.GetExtension(start[1]); if(epoch==0){filename.Text=start[1]; Navigate(start[0]);}
                    string[] driveNames=await Task.Run(() => Directory.GetLogicalDrives()); if(closed) return;
                    // target copies the loop variable so each drive button navigates to its own
                    // drive.
                    foreach(string drive in driveNames){ string target=drive; var button=Button(drive,"folder",delegate{ Navigate(target); }); button.Margin=new Thickness(0,0,0,4); button.Width=80; button.MinHeight=42; button.HorizontalContentAlignment=HorizontalAlignment.Left; button.Padding=new Thickness(10,8,10,8); drives.Children.Add(button); }
                }
                catch(Exception error){ if(!FileError(error)) throw; if(!closed){ Error("无法读取此文件夹，请检查路径和访问权限。"); Navigate(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)); } }
            }
            /// <summary>
            /// Frozen, so the brush cannot be changed after creation.
            /// </summary>
            private static Brush Brush(string color) { var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); brush.Freeze(); return brush; }
            private static TextBlock Text(string text,double size,Brush color){ return new TextBlock{ Text=L.T(text), FontSize=size, Foreground=color, TextWrapping=TextWrapping.Wrap }; }
            private static TextBox Input(string label,string icon)
            {
                var input=new TextBox { Style=ElectronDesktopTheme.Style("Input"), Background=Ground, Foreground=Ink, CaretBrush=Ink, SelectionBrush=Brush("#65583F"), BorderBrush=Line, BorderThickness=new Thickness(1), FontSize=14, MinHeight=42, Padding=new Thickness(12,10,12,10), VerticalContentAlignment=VerticalAlignment.Center };
                input.ContextMenu=LauncherGlyphs.EditMenu(input);
                AutomationProperties.SetName(input,L.T(label)); input.ToolTip=L.T(label);
                return input;
            }
            private static Button Button(string label,string icon,Action action) { var button = new Button { Content=L.T(label), Style=ElectronDesktopTheme.Style("Button"), Padding=new Thickness(12,9,12,9), MinHeight=42 }; AutomationProperties.SetName(button,L.T(label)); button.Click += delegate { action(); }; return button; }
            private void Put(UIElement item,int row) { Grid.SetRow(item,row); body.Children.Add(item); }
            /// <summary>
            /// The failure types treated as ordinary bad-path or access errors. ArgumentException
            /// is on the list because FullDirectory and Candidate throw it for rejected input.
            /// </summary>
            private static bool FileError(Exception error) { return error is IOException || error is UnauthorizedAccessException || error is SecurityException || error is ArgumentException || error is NotSupportedException; }
            /// <summary>
            /// Accepts only fully rooted paths after expansion. It rejects relative paths,
            /// root-relative paths such as \foo (UNC \\server\share passes), and drive-relative
            /// forms: "D:" and "D:foo" throw, while "D:\" and "D:/x" are accepted.
            /// </summary>
            private static string FullDirectory(string value) { string text=Environment.ExpandEnvironmentVariables((value??"").Trim().Trim('"')); if(!Path.IsPathRooted(text) || (text.StartsWith("\\") && !text.StartsWith(@"\\")) || (text.Length>=2 && text[1]==':' && (text.Length==2 || (text[2]!='\\' && text[2]!='/')))) throw new ArgumentException(); return Path.GetFullPath(text); }
            private async void Navigate(string value)
            {
                Listing listing=null;
                Func<Listing> read=delegate
                {
                    string requested=FullDirectory(value); var entries=new List<Entry>();
                    // The token is checked for every entry, so a closed picker stops reading large
                    // folders early.
                    foreach(string folder in Directory.EnumerateDirectories(requested)) { lifetime.Token.ThrowIfCancellationRequested(); entries.Add(new Entry{FullPath=folder,Name=Path.GetFileName(folder),Directory=true}); }
                    // In save mode, files match when the extension is equal ignoring case.
                    // Otherwise Steam.IsClientExecutable decides.
                    foreach(string file in Directory.EnumerateFiles(requested)) { lifetime.Token.ThrowIfCancellationRequested(); if (saving ? string.Equals(Path.GetExtension(file),extension,StringComparison.OrdinalIgnoreCase) : Steam.IsClientExecutable(file)) entries.Add(new Entry{FullPath=file,Name=Path.GetFileName(file)}); }
                    // Folders come first, then names in current-culture order ignoring case.
                    return new Listing{Directory=requested,Entries=entries.OrderByDescending(item=>item.Directory).ThenBy(item=>item.Name,StringComparer.CurrentCultureIgnoreCase).ToList()};
                };
                if(closed) return;
                // Raising the epoch invalidates earlier navigations and any Confirm that is still
                // waiting. Clearing ItemsSource stops stale rows from being opened while the new
                // folder loads.
                int token=++epoch; ClearOverwrite(); navigating=true; SetBusy(); notice.Foreground=Muted; notice.Text=L.T("正在读取文件夹…"); files.ItemsSource=null;
                // Writing the normalized path back into the address makes AddressCommitted true,
                // which enables accept.
                try { listing=await Task.Run(read); if(closed || token!=epoch) return; directory=listing.Directory; address.Text=directory; files.ItemsSource=listing.Entries; notice.Foreground=Muted; notice.Text=listing.Entries.Count==0 ? L.T("此文件夹中没有可选文件。") : saving ? L.F("选择文件夹并输入 {0} 文件名。",extension.ToUpperInvariant()) : L.T("仅显示 steam.exe、steamchina.exe 和文件夹。"); }
                catch(OperationCanceledException) {}
                catch(Exception error) { if(!FileError(error)) throw; if(!closed && token==epoch){ directory=""; Error("无法读取此文件夹，请检查路径和访问权限。"); } }
                finally { if(!closed && token==epoch){ navigating=false; SetBusy(); } }
            }
            /// <summary>
            /// True only when a folder has been listed and the address text, trimmed and unquoted,
            /// still names it ignoring case. A typed but unvisited path therefore blocks Confirm.
            /// </summary>
            private bool AddressCommitted { get { return directory.Length > 0 && string.Equals(address.Text.Trim().Trim('"'), directory, StringComparison.OrdinalIgnoreCase); } }
            private void SetBusy()
            {
                // The list and accept are disabled while listing or validating. The parent button
                // only needs a listed folder and no validation running.
                files.IsEnabled = !navigating && !validating; accept.IsEnabled=!navigating && !validating && AddressCommitted; parent.IsEnabled=!validating && directory.Length>0;
            }
            private void Error(string key) { notice.Foreground=Brush("#ED9CA4"); notice.Text=L.T(key); }
            /// <summary>
            /// At a drive root GetParent returns null, so nothing happens.
            /// </summary>
            private void Up() { if(closed || directory.Length==0) return; var parentInfo=Directory.GetParent(directory); if(parentInfo!=null) Navigate(parentInfo.FullName); }
            /// <summary>
            /// Ignored while busy. A folder is entered; a file is confirmed straight away.
            /// </summary>
            private void OpenEntry(Entry entry){ if(entry==null || closed || navigating || validating) return; if(entry.Directory) Navigate(entry.FullPath); else { filename.Text=entry.Name; Confirm(); } }
            private void ClearOverwrite() { pendingOverwrite=null; if(overwrite!=null) overwrite.Visibility=Visibility.Collapsed; }
            /// <summary>
            /// Throws ArgumentException for any unacceptable name. In save mode with ".txt", "log"
            /// becomes "log.txt" and "log.csv" is rejected. Names ending in a dot or a space are
            /// refused.
            /// </summary>
            private string Candidate()
            {
                string name=filename.Text.Trim();
                if(name.Length==0 || name.IndexOfAny(Path.GetInvalidFileNameChars())>=0 || name=="." || name==".." || name.EndsWith(".",StringComparison.Ordinal) || name.EndsWith(" ",StringComparison.Ordinal)) throw new ArgumentException();
                if(saving){
                    if(Path.GetExtension(name).Length==0) name+=extension;
                    if(!string.Equals(Path.GetExtension(name),extension,StringComparison.OrdinalIgnoreCase)) throw new ArgumentException();
                } else if(!Steam.IsClientExecutable(name)) throw new ArgumentException();
                string stem=name.Split('.')[0].ToUpperInvariant(); string[] reserved={"CON","PRN","AUX","NUL","CONIN$","CONOUT$"};
                // Device names are matched on the part before the first dot: "nul.txt" gives NUL
                // and "COM1.txt" gives COM1, both rejected, while "COMX.txt" passes.
                if(reserved.Contains(stem) || (stem.Length==4 && (stem.StartsWith("COM",StringComparison.Ordinal) || stem.StartsWith("LPT",StringComparison.Ordinal)) && stem[3]>='0' && stem[3]<='9')) throw new ArgumentException();
                // Combined with the listed folder, not with the address text.
                return Path.Combine(directory,name);
            }
            /// <summary>
            /// A two-step check. The name is checked synchronously first, then the disk is checked
            /// asynchronously. The epoch is saved without being raised, so any navigation during
            /// the disk check makes its result stale.
            /// </summary>
            private async void Confirm()
            {
                if(closed || navigating || validating || !AddressCommitted) return; string candidate;
                try { candidate=Candidate(); }
                catch(Exception error) { if(!FileError(error)) throw; Error(saving ? "请输入有效的文件名，并保留原扩展名。" : "请选择 steam.exe 或 steamchina.exe。"); return; }
                int token=epoch; validating=true; SetBusy(); string selectedDirectory=directory;
                try {
                    int kind=await validatePath(selectedDirectory,candidate); if(closed || token!=epoch) return;
                    // Candidate is computed again so a name edited during the disk check is never
                    // accepted. A mismatch returns silently; a name that has become invalid throws
                    // into the catch below.
                    if(!AddressCommitted || candidate!=Candidate()) return;
                    // -1 is always an error. A missing file (0) is an error only when choosing the
                    // client; in save mode it finishes with the new path.
                    if(kind<0 || (!saving && kind==0)) { Error("目标不存在或无法访问，请重新选择。"); return; }
                    notice.Foreground=Muted; notice.Text=L.T(saving?"选择日志导出位置。":"仅显示 steam.exe、steamchina.exe 和文件夹。");
                    // An existing log file opens the overwrite panel. Focus goes to the first
                    // button in its action row, the return button, so pressing Enter does not
                    // overwrite by default.
                    if(saving && kind==1) { pendingOverwrite=candidate; overwriteText.Text=L.F("文件“{0}”已存在。确认后将由导出操作覆盖此文件。",Path.GetFileName(candidate)); overwrite.Visibility=Visibility.Visible; overwrite.BringIntoView(); ((StackPanel)overwrite.Child).Children.OfType<StackPanel>().First().Children.OfType<Button>().First().Focus(); }
                    else Finish(candidate);
                } catch(Exception error) { if(!FileError(error)) throw; if(!closed) Error("目标不存在或无法访问，请重新选择。"); }
                finally { if(!closed){ validating=false; SetBusy(); } }
            }
            /// <summary>
            /// Returns -1 when the folder is not a directory, the candidate is a directory or its
            /// folder is missing. It returns 0 when the file does not exist and 1 when it does.
            /// Errors from the first GetAttributes propagate to Confirm's catch.
            /// </summary>
            private static Task<int> ValidatePathAsync(string selectedDirectory,string candidate)
            {
                return Task.Run(delegate
                {
                    if((File.GetAttributes(selectedDirectory)&FileAttributes.Directory)==0) return -1;
                    try { return (File.GetAttributes(candidate)&FileAttributes.Directory)!=0 ? -1 : 1; }
                    catch(FileNotFoundException) { return 0; }
                    catch(DirectoryNotFoundException) { return -1; }
                });
            }
            /// <summary>
            /// Finishes only if the name still produces the same path that was shown in the prompt.
            /// Any other result hides the prompt.
            /// </summary>
            private void ConfirmOverwrite(){ if(closed || pendingOverwrite==null || navigating || validating) return; try { if(Candidate()==pendingOverwrite) Finish(pendingOverwrite); else ClearOverwrite(); } catch(Exception error) { if(!FileError(error)) throw; ClearOverwrite(); Error("请输入有效的文件名，并保留原扩展名。"); } }
            private void Unloaded(object sender,RoutedEventArgs e) { Finish(null); }
            private void OwnerClosed(object sender,EventArgs e) { Finish(null); }
            /// <summary>
            /// Runs at most once because of the closed flag. Raising the epoch voids in-flight
            /// continuations, and cancelling lifetime stops background reads. Focus returns to the
            /// earlier element only if it is still visible, enabled and in the active owner window;
            /// otherwise it goes to the first focusable element in the host. The task completes
            /// last, after teardown.
            /// </summary>
            internal void Finish(string selected)
            {
                if(closed) return; closed=true; epoch++; lifetime.Cancel(); if(owner!=null) owner.Closed-=OwnerClosed; overlay.Unloaded-=Unloaded; root.Children.Remove(overlay); active.Remove(root);
                if(owner!=null && owner.IsVisible && owner.IsActive){ var element=previousFocus as UIElement; if(element!=null && element.IsVisible && element.IsEnabled && Window.GetWindow(element)==owner) Keyboard.Focus(previousFocus); else root.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)); }
                Result.TrySetResult(selected);
            }
        }
    }
}
