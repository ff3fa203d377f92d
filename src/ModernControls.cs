/*
 * Builds the launcher's shared theme on top of HandyControl. Initialize loads the library, makes
 * sure an Application exists, copies the library's dark skin and theme resources into application
 * resources, and then overrides named brushes with the launcher palette. Style builders such as
 * Install, ButtonStyle, Menu and Input derive from library base styles fetched through
 * LibraryStyle, which calls Initialize first, so callers need no set call order. Brush hands out
 * frozen, cached brushes. Enter plays a short fade when motion is allowed. BitmapLru is a separate
 * image cache limited by bytes, count and age.
 */
using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SelreRa {
    internal static class ModernControls {
        /// <summary>
        /// The pack base plus the runtime assembly name point at the fonts folder of whatever this
        /// assembly is called. The comma list after the first family supplies system fallbacks for
        /// glyphs the embedded font lacks.
        /// </summary>
        internal static readonly FontFamily DesktopFont = new FontFamily(PackUriHelper.Create(new Uri("application:///")), "/" + typeof(ModernControls).Assembly.GetName().Name + ";component/fonts/#CYMETIX Inter, Microsoft YaHei UI, Microsoft YaHei, Segoe UI");
        /// <summary>
        /// Holds the merged library dictionaries. It also serves as the done flag for Initialize
        /// and is assigned last, so a failure partway leaves it null and the next call retries.
        /// </summary>
        private static ResourceDictionary theme;
        /// <summary>
        /// Keys compare case-insensitively, so "#dbb876" and "#DBB876" share one brush. Spellings
        /// such as "#FFDBB876" still get their own entry.
        /// </summary>
        private static readonly Dictionary<string, Brush> brushes = new Dictionary<string, Brush>(StringComparer.OrdinalIgnoreCase);
        internal static double NavigationTextSize {
            // Gives 11 when L.Current equals "ru" and 12 otherwise.
            get { return L.Current == "ru" ? 11 : 12; }
        }
        /// <summary>
        /// Sets inheritable font and text options on a root element so that its descendants pick
        /// them up. Rounding and pixel snapping keep edges and text crisp.
        /// </summary>
        internal static void ConfigureText(FrameworkElement surface) {
            surface.UseLayoutRounding = true;
            surface.SnapsToDevicePixels = true;
            TextElement.SetFontFamily(surface, DesktopFont);
            TextOptions.SetTextFormattingMode(surface, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(surface, TextRenderingMode.Auto);
        }
        private static Style keyboardFocusStyle;
        /// <summary>
        /// Built lazily once and then shared. The template is a gold 2px rounded outline inset by
        /// 3px. It is not hit-testable, so it never catches clicks meant for the control
        /// underneath.
        /// </summary>
        internal static Style KeyboardFocusStyle() {
            if (keyboardFocusStyle != null) return keyboardFocusStyle;
            keyboardFocusStyle = new Style(typeof(Control));
            keyboardFocusStyle.Setters.Add(new Setter(Control.TemplateProperty, (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><Border Margin='3' CornerRadius='8' BorderThickness='2' BorderBrush='#DBB876' IsHitTestVisible='False'/></ControlTemplate>")));
            return keyboardFocusStyle;
        }
        /// <summary>
        /// Lookup and insert happen under one lock. An unparsable string makes the converter throw
        /// before anything is cached. Freezing makes the shared brush immutable and usable from any
        /// thread.
        /// </summary>
        internal static Brush Brush(string hex) {
            lock (brushes) {
                Brush existing;
                if (brushes.TryGetValue(hex, out existing)) return existing;
                SolidColorBrush value = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
                value.Freeze();
                brushes.Add(hex, value);
                return value;
            }
        }
        /// <summary>
        /// Ensure must run first so the pack URIs that name HandyControl can resolve.
        /// </summary>
        internal static void Initialize() {
            if (theme != null) return;
            UiDependencies.Ensure();
            // Application resources and pack URIs need an Application. OnExplicitShutdown keeps
            // one made here from ending when windows close.
            if (Application.Current == null) new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            ResourceDictionary next = new ResourceDictionary();
            next.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/HandyControl;component/Themes/SkinDark.xaml") });
            next.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/HandyControl;component/Themes/Theme.xaml") });
            // Keys lists only each part's own entries. Later parts overwrite earlier ones, so
            // Theme.xaml wins over SkinDark.xaml for shared keys. Type-keyed implicit styles are
            // skipped, so library control styles are not applied app-wide; they remain reachable
            // through theme.
            foreach (ResourceDictionary part in next.MergedDictionaries)
                foreach (object k in part.Keys) if (!(k is Type)) Application.Current.Resources[k] = part[k];
            // Parallel arrays: the i-th key gets the i-th color (PrimaryBrush gets "#DBB876"), so
            // both must keep the same length and order. They are written after the copy so that
            // they override the library values.
            string[] keys = new[] { "PrimaryBrush", "DarkPrimaryBrush", "LightPrimaryBrush", "PrimaryTextBrush", "SecondaryTextBrush", "ThirdlyTextBrush", "RegionBrush", "SecondaryRegionBrush", "SecondaryBorderBrush", "BorderBrush", "TitleBrush", "DarkMaskBrush" };
            string[] colors = new[] { "#DBB876", "#BD9757", "#343027", "#EDF0F4", "#AFBAC5", "#9BA8B5", "#191E24", "#252C34", "#3B454F", "#323B44", "#EDF0F4", "#B0101317" };
            for (int i = 0; i < keys.Length; i++) Application.Current.Resources[keys[i]] = Brush(colors[i]);
            theme = next;
        }
        /// <summary>
        /// A missing key yields null. A value that is not a Style throws on the cast.
        /// </summary>
        internal static Style LibraryStyle(string key) {
            Initialize();
            return (Style)theme[key];
        }
        /// <summary>
        /// Type keys make these implicit styles for everything within the given dictionary's scope.
        /// </summary>
        internal static void InstallScrollStyles(ResourceDictionary resources) {
            resources[typeof(ScrollBar)] = ElectronDesktopTheme.Style("DesktopScrollBar");
            resources[typeof(ScrollViewer)] = ElectronDesktopTheme.Style("DesktopScrollViewer");
        }
        /// <summary>
        /// Registers type-keyed implicit styles in the given dictionary, so controls in its scope
        /// use them without setting Style. Check boxes are based on the library's switch style, so
        /// they draw as toggles.
        /// </summary>
        internal static void Install(ResourceDictionary resources) {
            Initialize();
            Style button = ButtonStyle(false);
            resources[typeof(Button)] = button;
            Style check = new Style(typeof(CheckBox), LibraryStyle("ToggleButtonSwitch"));
            check.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, KeyboardFocusStyle()));
            check.Setters.Add(new Setter(Control.ForegroundProperty, Brush("#E7EBF0")));
            check.Setters.Add(new Setter(Control.FontSizeProperty, 14.0));
            resources[typeof(CheckBox)] = check;
            Style input = new Style(typeof(TextBox), LibraryStyle("TextBoxBaseStyle"));
            input.Setters.Add(new Setter(HandyControl.Controls.BorderElement.CornerRadiusProperty, new CornerRadius(8)));
            resources[typeof(TextBox)] = input;
            // The tooltip repeats the font and text options that ConfigureText puts on surfaces.
            Style tooltip = new Style(typeof(ToolTip), LibraryStyle("ToolTipBaseStyle"));
            tooltip.Setters.Add(new Setter(Control.BackgroundProperty, ElectronDesktopTheme.Overlay));
            tooltip.Setters.Add(new Setter(Control.ForegroundProperty, ElectronDesktopTheme.Ink));
            tooltip.Setters.Add(new Setter(Control.BorderBrushProperty, ElectronDesktopTheme.Line));
            tooltip.Setters.Add(new Setter(Control.FontFamilyProperty, DesktopFont));
            tooltip.Setters.Add(new Setter(TextOptions.TextFormattingModeProperty, TextFormattingMode.Display));
            tooltip.Setters.Add(new Setter(TextOptions.TextRenderingModeProperty, TextRenderingMode.Auto));
            tooltip.Setters.Add(new Setter(FrameworkElement.UseLayoutRoundingProperty, true));
            resources[typeof(ToolTip)] = tooltip;
        }
        /// <summary>
        /// Both variants share focus, padding, a 40px minimum height and stretch alignment. Setting
        /// Height to NaN clears any fixed height from the base, so the content and MinHeight decide
        /// the size. Only the primary variant adds the gold gradient and state triggers.
        /// </summary>
        internal static Style ButtonStyle(bool primary) {
            Style style = new Style(typeof(Button), ElectronDesktopTheme.Style(primary ? "PrimaryButton" : "Button"));
            style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, KeyboardFocusStyle()));
            style.Setters.Add(new Setter(Control.BackgroundProperty, primary ? ElectronDesktopTheme.Gold : Brushes.Transparent));
            style.Setters.Add(new Setter(Control.ForegroundProperty, primary ? Brush("#211D15") : ElectronDesktopTheme.Ink));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(16, 10, 16, 10)));
            style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 40.0));
            style.Setters.Add(new Setter(FrameworkElement.HeightProperty, double.NaN));
            style.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
            style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch));
            style.Setters.Add(new Setter(Control.FontSizeProperty, 14.0));
            style.Setters.Add(new Setter(HandyControl.Controls.BorderElement.CornerRadiusProperty, new CornerRadius(8)));
            if (primary) {
                style.Setters.Add(new Setter(HandyControl.Controls.BorderElement.CornerRadiusProperty, new CornerRadius(12)));
                // Angle 90 runs the gradient top to bottom, from the first color to the second. It
                // is frozen like the cached brushes.
                LinearGradientBrush surface = new LinearGradientBrush(((SolidColorBrush)Brush("#EBCD8D")).Color, ((SolidColorBrush)Brush("#D1AC69")).Color, 90);
                surface.Freeze();
                style.Setters.Add(new Setter(Control.BackgroundProperty, surface));
                // Later triggers take precedence when several hold. Pressed beats hover, and
                // disabled, added last, beats both.
                Trigger hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
                hover.Setters.Add(new Setter(Control.BackgroundProperty, Brush("#F3D99F")));
                style.Triggers.Add(hover);
                Trigger pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
                pressed.Setters.Add(new Setter(Control.BackgroundProperty, Brush("#C4A163")));
                style.Triggers.Add(pressed);
                Trigger disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
                disabled.Setters.Add(new Setter(Control.BackgroundProperty, Brush("#0AFFFFFF")));
                disabled.Setters.Add(new Setter(Control.ForegroundProperty, Brush("#89949F")));
                disabled.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
                // Opacity stays at 1 while disabled, so only the muted colors mark the state.
                disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 1.0));
                style.Triggers.Add(disabled);
            }
            return style;
        }
        /// <summary>
        /// Replaces the template with LauncherGlyphs.QuietTemplate. It starts with muted text, then
        /// brightens the text and adds a faint white wash on hover, deepens the wash on press, and
        /// only dims the text when disabled.
        /// </summary>
        internal static Style QuietButtonStyle() {
            Style style = new Style(typeof(Button), ElectronDesktopTheme.Style("Button"));
            style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, KeyboardFocusStyle()));
            style.Setters.Add(new Setter(Control.TemplateProperty, LauncherGlyphs.QuietTemplate()));
            style.Setters.Add(new Setter(Control.ForegroundProperty, ElectronDesktopTheme.Muted));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(HandyControl.Controls.BorderElement.CornerRadiusProperty, new CornerRadius(8)));
            Trigger hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Control.ForegroundProperty, ElectronDesktopTheme.Ink));
            hover.Setters.Add(new Setter(Control.BackgroundProperty, Brush("#0BFFFFFF")));
            style.Triggers.Add(hover);
            Trigger pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(Control.BackgroundProperty, Brush("#16FFFFFF")));
            style.Triggers.Add(pressed);
            Trigger disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(Control.ForegroundProperty, Brush("#788590")));
            style.Triggers.Add(disabled);
            return style;
        }
        /// <summary>
        /// Walks the BasedOn chain starting from TextBoxBaseStyle and returns the first Template
        /// setter found, so the nearest style's template wins. It throws if no style in the chain
        /// sets one.
        /// </summary>
        internal static ControlTemplate InputTemplate() {
            Style parent = LibraryStyle("TextBoxBaseStyle");
            while (parent != null) {
                foreach (Setter setter in parent.Setters) if (setter.Property == Control.TemplateProperty) return (ControlTemplate)setter.Value;
                parent = parent.BasedOn;
            }
            throw new InvalidOperationException("UI input template missing.");
        }
        /// <summary>
        /// Type-keyed styles were skipped during the copy in Initialize, so the SearchBar style is
        /// read from theme. The result is null if the library defines none.
        /// </summary>
        internal static Style SearchStyle() {
            Initialize();
            return (Style)theme[typeof(HandyControl.Controls.SearchBar)];
        }
        /// <summary>
        /// Builds a new menu on every call. Its styles live in the menu's own resources, so they
        /// affect only this menu and its items.
        /// </summary>
        internal static ContextMenu Menu() {
            Initialize();
            ContextMenu menu = new ContextMenu {
                Style = LibraryStyle("ContextMenuBaseStyle"),
                Background = Brush("#252C34"), Foreground = Brush("#EDF0F4"), BorderBrush = Brush("#3B454F"), BorderThickness = new Thickness(1),
                Padding = new Thickness(6), FontSize = 14, MinWidth = 200
            };
            ConfigureText(menu);
            menu.SetValue(HandyControl.Controls.BorderElement.CornerRadiusProperty, new CornerRadius(10));
            menu.Resources[typeof(MenuItem)] = LibraryStyle("MenuItemBaseStyle");
            Style separator = new Style(typeof(Separator));
            separator.Setters.Add(new Setter(Control.TemplateProperty, (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Separator'><Border Height='1' Background='#34414F' Margin='10,5'/></ControlTemplate>")));
            // Both keys hold the same style. Separators inside menus look up SeparatorStyleKey,
            // and the type key covers any other lookup.
            menu.Resources[typeof(Separator)] = separator;
            menu.Resources[MenuItem.SeparatorStyleKey] = separator;
            return menu;
        }
        /// <summary>
        /// Adds an item with the given header to the menu; clicking it runs action.
        /// </summary>
        internal static void Add(ContextMenu menu, string header, Action action) {
            MenuItem item = new MenuItem { Header = header };
            item.Click += delegate { action(); };
            menu.Items.Add(item);
        }
        /// <summary>
        /// The template is set locally after the style, and a local value outranks a style setter,
        /// so the inherited library template always applies here. Each input also gets its own edit
        /// menu from LauncherGlyphs.EditMenu.
        /// </summary>
        internal static void Input(TextBox input) {
            input.Style = LibraryStyle("TextBoxBaseStyle");
            input.Template = InputTemplate();
            input.SetValue(HandyControl.Controls.BorderElement.CornerRadiusProperty, new CornerRadius(8));
            input.Padding = new Thickness(12, 10, 12, 10);
            input.ContextMenu = LauncherGlyphs.EditMenu(input);
        }
        internal static bool ReduceMotion;
        /// <summary>
        /// False when ReduceMotion is set or when the system turns client-area animation off.
        /// </summary>
        internal static bool MotionAllowed {
            get { return !ReduceMotion && SystemParameters.ClientAreaAnimation; }
        }
        /// <summary>
        /// Fades opacity from 0.82 to 1 over 160ms, easing out. FillBehavior.Stop and clearing the
        /// animation on Completed hand Opacity back to its base value and leave no clock running. A
        /// base value other than 1 therefore snaps back at the end.
        /// </summary>
        internal static void Enter(UIElement surface) {
            if (!MotionAllowed) return;
            DoubleAnimation fade = new DoubleAnimation(0.82, 1, TimeSpan.FromMilliseconds(160)) {
                FillBehavior = FillBehavior.Stop,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            fade.Completed += delegate { surface.BeginAnimation(UIElement.OpacityProperty, null); };
            surface.BeginAnimation(UIElement.OpacityProperty, fade);
        }
    }
    /// <summary>
    /// A least-recently-used cache: the list runs from oldest use at First to newest at Last, and
    /// the dictionary finds nodes by key. Every public member locks on entries.
    /// </summary>
    internal sealed class BitmapLru {
        private readonly long budget;
        /// <summary>
        /// Running total of the Bytes of all held entries. Only Put, Remove and Clear change it.
        /// </summary>
        private long bytes;
        private readonly Dictionary<string, LinkedListNode<Entry>> entries = new Dictionary<string, LinkedListNode<Entry>>();
        private readonly LinkedList<Entry> order = new LinkedList<Entry>();
        internal BitmapLru(long budget) { this.budget = budget; }
        internal int Count { get { lock (entries) return entries.Count; } }
        internal long Bytes { get { lock (entries) return bytes; } }
        /// <summary>
        /// A live hit moves the node to the end as most recent. An expired entry is dropped when
        /// looked up and reported as a miss. Expired entries that are never looked up keep counting
        /// toward bytes until eviction removes them.
        /// </summary>
        internal bool TryGet(string key, out System.Windows.Media.Imaging.BitmapSource image) {
            lock (entries) {
                LinkedListNode<Entry> node;
                if (entries.TryGetValue(key, out node)) {
                    if (node.Value.Expires > DateTime.UtcNow) {
                        order.Remove(node); order.AddLast(node);
                        image = node.Value.Image;
                        return true;
                    }
                    Remove(node);
                }
                image = null;
                return false;
            }
        }
        /// <summary>
        /// Keeps bytes, the dictionary and the list in step. Callers must hold the lock.
        /// </summary>
        private void Remove(LinkedListNode<Entry> node) {
            bytes -= node.Value.Bytes;
            entries.Remove(node.Value.Key);
            order.Remove(node);
        }
        internal void Put(string key, System.Windows.Media.Imaging.BitmapSource image, TimeSpan lifetime) {
            // Estimates width × height × bytes per pixel, with bits rounded up to whole bytes and
            // at least 4. Example: a 100×50 image at 24 bpp gives (24+7)/8 = 3, raised to 4, so
            // 20000 bytes. The long cast keeps the product from overflowing int. A null image
            // counts as 0.
            long size = image == null ? 0 : (long)image.PixelWidth * image.PixelHeight * Math.Max(4, (image.Format.BitsPerPixel + 7) / 8);
            lock (entries) {
                // Any old entry is removed first, so an oversized replacement still drops the
                // previous image for that key.
                LinkedListNode<Entry> old; if (entries.TryGetValue(key, out old)) Remove(old);
                if (size > budget) return;
                while (order.Count > 0 && (order.Count >= 256 || bytes + size > budget)) Remove(order.First);
                Entry next = new Entry { Key = key, Image = image, Bytes = size, Expires = DateTime.UtcNow.Add(lifetime) };
                entries[key] = order.AddLast(next);
                bytes += size;
            }
        }
        internal void Clear() { lock (entries) { entries.Clear(); order.Clear(); bytes = 0; } }
        private sealed class Entry { internal string Key; internal System.Windows.Media.Imaging.BitmapSource Image; internal DateTime Expires; internal long Bytes; }
    }
}
