/*
 * Checks and rewrites the current user's registration of a Steam link scheme for a selected
 * client, and shows an in-window approval overlay. Inspect reads the effective association for the
 * client's scheme. Repair writes only with approval and only while the scheme and client still
 * match what was first observed. It inspects again afterward and reports success only if the
 * association now points to the selected client. RegisterApproved copies the old scheme key to a
 * new backup key before overwriting it, then notifies the shell. SteamProtocolPrompt must run on
 * the grid's UI thread and completes its task exactly once with the user's choice.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SelreRa
{
    internal static class SteamProtocolRegistration
    {
        [DllImport("shell32.dll")]
        static extern void SHChangeNotify(uint change,uint flags,IntPtr first,IntPtr second);
        internal static SteamProtocolState Inspect(string selected){
            var client=Steam.ValidateSelectedClient(selected);var scheme=Steam.ClientScheme(client);
            // handlerExists records whether the handler path exists as a file. When it exists and
            // InstallationPath.Same matches it to the client, handler becomes the client string so
            // both hold identical text.
            string handler;int status=MatchConnectionDelivery.ReadProtocolAssociation(scheme,out handler);bool handlerExists=File.Exists(handler);
            if(handlerExists&&InstallationPath.Same(handler,client))handler=client;
            return new SteamProtocolState(client,scheme,status,handler,handlerExists);
        }
        internal static bool Repair(SteamProtocolState observed,bool approved){
            return Repair(observed,approved,()=>Inspect(observed.Client),(scheme,client)=>RegisterApproved(scheme,client));
        }
        /// <summary>
        /// This overload takes the inspect and register steps as delegates. The order is fixed:
        /// check approval, inspect, compare targets, write if needed, then inspect again.
        /// </summary>
        internal static bool Repair(SteamProtocolState observed,bool approved,Func<SteamProtocolState> inspect,Action<string,string> register){
            if(!approved)return false;
            // If the scheme or client path (case-insensitive) changed since the observed state,
            // nothing is written and the result is false.
            var current=inspect();if(!SameTarget(observed,current))return false;
            if(current.NeedsRepair)register(current.Scheme,current.Client);
            // A write that still leaves the association not matching the selected client returns
            // false.
            var result=inspect();return SameTarget(observed,result)&&result.MatchesSelectedClient;
        }
        /// <summary>
        /// A null state on either side gives false.
        /// </summary>
        static bool SameTarget(SteamProtocolState before,SteamProtocolState after){
            return before!=null&&after!=null&&before.Scheme==after.Scheme&&string.Equals(before.Client,after.Client,StringComparison.OrdinalIgnoreCase);
        }
        internal static string OpenCommand(string client){
            // The path is embedded inside quotes, so quotes and line breaks are rejected. Only
            // rooted paths ending in steam.exe or steamchina.exe pass.
            if(string.IsNullOrWhiteSpace(client)||!Path.IsPathRooted(client)||client.IndexOf('"')>=0||client.IndexOf('\r')>=0||client.IndexOf('\n')>=0||
               (!string.Equals(Path.GetFileName(client),"steam.exe",StringComparison.OrdinalIgnoreCase)&&
                !string.Equals(Path.GetFileName(client),"steamchina.exe",StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("Invalid Steam protocol executable.");
            // For example, C:\Steam\steam.exe becomes "C:\Steam\steam.exe" -- "%1".
            return "\""+Path.GetFullPath(client)+"\" -- \"%1\"";
        }
        internal static void RegisterApproved(string scheme,string selected){
            RegisterApproved(scheme,selected,Registry.CurrentUser,()=>{SHChangeNotify(0x08000000,0x1000,IntPtr.Zero,IntPtr.Zero);});
        }
        internal static void RegisterApproved(string scheme,string selected,RegistryKey userRoot,Action notify){
            // The client is validated again, and the scheme must equal that client's own scheme.
            var client=Steam.ValidateSelectedClient(selected);if(scheme!=Steam.ClientScheme(client))throw new ArgumentException("Protocol does not match the selected client.");
            // The command is built before any registry change, so an invalid path throws before
            // the backup or overwrite. The GUID "N" name gives each call its own backup key, so
            // earlier backups are never overwritten.
            string command=OpenCommand(client);string backupPath=@"Software\CYMETIX\ProtocolBackups\"+Guid.NewGuid().ToString("N");
            using(var backup=userRoot.CreateSubKey(backupPath))
            using(var existing=userRoot.OpenSubKey(@"Software\Classes\"+scheme)){
                // HadRegistration is 0 when no scheme key existed, so a later restore can tell
                // absence from an empty key.
                backup.SetValue("Scheme",scheme);backup.SetValue("HadRegistration",existing==null?0:1,RegistryValueKind.DWord);
                // The whole old tree is copied and flushed before the original is modified.
                if(existing!=null){using(var copy=backup.CreateSubKey("Registration"))CopyKey(existing,copy);}backup.Flush();
            }
            // CreateSubKey opens an existing key, so old values and subkeys not rewritten below
            // stay in place.
            using(var root=userRoot.CreateSubKey(@"Software\Classes\"+scheme)){
                root.SetValue("",(scheme=="steam"?"URL:Steam":"URL:Steam China")+" Protocol",RegistryValueKind.String);
                // The icon uses the client string as given, while the command uses
                // Path.GetFullPath.
                using(var icon=root.CreateSubKey("DefaultIcon"))icon.SetValue("","\""+client+"\",0",RegistryValueKind.String);
                using(var open=root.CreateSubKey(@"shell\open\command"))open.SetValue("",command,RegistryValueKind.String);
                root.SetValue("URL Protocol","",RegistryValueKind.String);root.Flush();
            }
            // The shell is notified only after all keys are closed.
            notify();
            Log.Info("client","protocol_registration_written","Current-user registration updated; awaiting effective association verification.");
        }
        /// <summary>
        /// Copies depth-first. DoNotExpandEnvironmentNames plus the original value kind keep
        /// expandable strings unexpanded.
        /// </summary>
        static void CopyKey(RegistryKey source,RegistryKey target){
            foreach(string name in source.GetValueNames())
                target.SetValue(name,source.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames),source.GetValueKind(name));
            foreach(string child in source.GetSubKeyNames())
                using(var sourceChild=source.OpenSubKey(child))using(var targetChild=target.CreateSubKey(child))CopyKey(sourceChild,targetChild);
        }
        internal static void OpenDefaultApps(){
            // Windows 10 and later open the settings URI. Older versions open the Default Programs
            // control panel page.
            var startInfo=Environment.OSVersion.Version.Major>=10?new ProcessStartInfo("ms-settings:defaultapps"){UseShellExecute=true}:
                new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"control.exe"),"/name Microsoft.DefaultPrograms"){UseShellExecute=true};
            // The process handle is released immediately, and the call does not wait for it.
            using(Process.Start(startInfo)){}
        }
    }
    internal static class SteamProtocolPrompt
    {
        internal static System.Threading.Tasks.Task<bool> ShowAsync(System.Windows.Controls.Grid root,string title,string message,string accept,string cancel)
        {
            // VerifyAccess throws unless the call is on root's dispatcher thread.
            root.Dispatcher.VerifyAccess();ModernControls.Initialize();var result=new System.Threading.Tasks.TaskCompletionSource<bool>();
            var owner=System.Windows.Window.GetWindow(root);var previousFocus=System.Windows.Input.Keyboard.FocusedElement;
            var disabled=new System.Collections.Generic.List<System.Windows.UIElement>();
            var overlay=new System.Windows.Controls.Grid{Background=ElectronDesktopTheme.DialogScrim};
            var body=DesktopOverlay.Body(message);ModernControls.ConfigureText(overlay);ModernControls.Install(overlay.Resources);
            var actions=new System.Windows.Controls.WrapPanel{HorizontalAlignment=System.Windows.HorizontalAlignment.Right};
            var primary=new System.Windows.Controls.Button{Content=accept,MinWidth=120};
            // A null cancel shows only the accept button. Escape, window close and unload still
            // give false.
            var secondary=cancel==null?null:new System.Windows.Controls.Button{Content=cancel,MinHeight=44,MinWidth=120,Padding=new System.Windows.Thickness(20,8,20,8),Margin=new System.Windows.Thickness(0,0,12,0)};
            DesktopOverlay.ActionButton(primary,true,false);if(secondary!=null)DesktopOverlay.ActionButton(secondary,false,false);
            var panel=DesktopOverlay.Dialog(title,body,actions,560);panel.Margin=new System.Windows.Thickness(24);
            DesktopOverlay.Fit(panel,overlay,24);
            // The finished flag makes finish run once. The handler variables are declared first so
            // finish can detach them.
            bool finished=false;EventHandler closed=null;System.Windows.RoutedEventHandler unloaded=null;System.Windows.SizeChangedEventHandler resized=null;
            System.Action<bool> finish=approved=>{
                if(finished)return;finished=true;if(owner!=null)owner.Closed-=closed;
                overlay.Unloaded-=unloaded;root.SizeChanged-=resized;
                root.Children.Remove(overlay);
                foreach(var element in disabled)element.IsEnabled=true;
                // Focus returns only if the window is active and the earlier element is still
                // visible and enabled.
                if(owner!=null&&owner.IsActive&&previousFocus is System.Windows.UIElement focus&&focus.IsVisible&&focus.IsEnabled)
                    System.Windows.Input.Keyboard.Focus(previousFocus);
                result.TrySetResult(approved);
            };
            primary.Click+=delegate{finish(true);};
            if(secondary!=null){secondary.Click+=delegate{finish(false);};actions.Children.Add(secondary);}
            actions.Children.Add(primary);overlay.Children.Add(panel);
            System.Windows.Input.KeyboardNavigation.SetTabNavigation(overlay,System.Windows.Input.KeyboardNavigationMode.Cycle);
            overlay.PreviewKeyDown+=delegate(object sender,System.Windows.Input.KeyEventArgs e){
                if(e.Key==System.Windows.Input.Key.Escape){e.Handled=true;finish(false);}
            };
            // Closing the window or unloading the overlay counts as refusal. finish detaches
            // Unloaded before removing the overlay, so removal does not call it again.
            closed=delegate{finish(false);};unloaded=delegate{finish(false);};
            resized=delegate{panel.MaxHeight=Math.Max(1,root.ActualHeight-48);};
            if(owner!=null)owner.Closed+=closed;overlay.Unloaded+=unloaded;root.SizeChanged+=resized;
            // Only children enabled at this moment are recorded, so finish re-enables exactly
            // those. This runs before the overlay is added, so the overlay stays enabled.
            foreach(System.Windows.UIElement child in root.Children)if(child.IsEnabled){disabled.Add(child);child.IsEnabled=false;}
            // With no row or column definitions the count is 0, so the span is kept at least 1.
            System.Windows.Controls.Grid.SetRowSpan(overlay,Math.Max(1,root.RowDefinitions.Count));
            System.Windows.Controls.Grid.SetColumnSpan(overlay,Math.Max(1,root.ColumnDefinitions.Count));
            System.Windows.Controls.Panel.SetZIndex(overlay,int.MaxValue);root.Children.Add(overlay);
            // 48 is the 24 margin on each side. A root 600 high gives a panel MaxHeight of 552,
            // never below 1.
            panel.MaxHeight=Math.Max(1,root.ActualHeight-48);
            // The cancel button gets initial focus when present, otherwise accept.
            overlay.Loaded+=delegate{if(!finished)(secondary??primary).Focus();};
            return result.Task;
        }
    }
}
