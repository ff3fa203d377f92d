/*
 * Supplies the launcher's stroke icons as path-geometry strings in a 24-unit square, and builds
 * WPF elements and button templates from them. GeometryFor is the single source of icon shapes:
 * Create wraps a shape in a scaled Path, while ActionTemplate, NavigationTemplate and RailTemplate
 * paste the same string into XAML that is parsed at run time. RailBrand draws a fixed mark into a
 * frozen DrawingImage. CreateMenu and EditMenu build themed context menus whose items reuse the
 * icons. Two small types at the end map a command-line switch to an optional query mode and carry
 * profile fields.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SelreRa {
    /// <summary>Closed set of small launcher glyphs, decoupled from text so fonts and glyph fallback never showed raw characters.</summary>
    internal static class LauncherGlyphs {
        /// <summary>
        /// Every path is drawn in a 24 by 24 unit box and is meant to be stroked, not filled;
        /// callers rely on that size when they set the Path's Width and Height to 24. Keys match
        /// exactly and case-sensitively, a null key falls through to the default, and some keys
        /// share one outline, such as records and document.
        /// </summary>
        internal static string GeometryFor(string key) {
            switch(key) {
            case "external": return "M13 4 H20 V11 M20 4 L10 14 M10 5 H5 A1 1 0 0 0 4 6 V19 A1 1 0 0 0 5 20 H18 A1 1 0 0 0 19 19 V14";
            case "sliders": return "M3,5 H11 M15,5 H21 M11,2 V8 M3,12 H6 M10,12 H21 M7,9 V15 M3,19 H15 M19,19 H21 M16,16 V22";
            case "pin": return "M16,3 L21,8 16,10 14,16 12,18 6,12 8,10 14,8 Z M8,16 L3,21";
            case "users": return "M16,21 V19 A4,4 0 0 0 12,15 H6 A4,4 0 0 0 2,19 V21 M13,7 A4,4 0 1 1 5,7 A4,4 0 1 1 13,7 M22,21 V19 A4,4 0 0 0 19,15.2 M16,3.2 A4,4 0 0 1 16,10.8";
            case "gamepad": return "M6.2,7 H17.8 C20.1,7 21,9 21.5,11.5 L22.6,17 Q23,20 20.5,20 Q19.2,20 17,17 H7 Q4.8,20 3.5,20 Q1,20 1.4,17 L2.5,11.5 Q3.4,7 6.2,7 Z M6,11 V15 M4,13 H8 M16,13 H16.1 M18,11 H18.1";
            case "swords": return "M14.5,17.5 L3,6 V3 H6 L17.5,14.5 M13,19 L19,13 M16,16 L21,21 M19,22 L22,19 M3,3 L10,10 M3,21 L8,16 M2,19 L5,22 M5,13 L11,19 M14,6 L17,3 H21 V7 L15,13";
            case "home": return "M3,11 L12,3 21,11 M5,10 L5,21 10,21 10,14 14,14 14,21 19,21 19,10";
            case "records": case "document": return "M6,3 L15,3 20,8 20,21 6,21 Z M15,3 L15,8 20,8 M9,12 L17,12 M9,16 L17,16";
            case "ladder": return "M7,3 L17,3 17,10 Q17,15 12,16 Q7,15 7,10 Z M7,5 L3,5 3,8 Q3,12 7,12 M17,5 L21,5 21,8 Q21,12 17,12 M12,16 L12,21 M8,21 L16,21";
            case "chart": case "statistics": return "M4,3 L4,21 22,21 M8,17 L8,12 M13,17 L13,7 M18,17 L18,3";
            case "settings": return "M9,3 L15,3 16,6 19,7 21,11 19,14 19,18 15,20 12,19 9,21 5,18 5,14 3,11 5,7 8,6 Z M16,12 A4,4 0 1 1 8,12 A4,4 0 1 1 16,12";
            case "user": return "M16,7 A4,4 0 1 1 8,7 A4,4 0 1 1 16,7 M4,22 L4,20 Q4,14 12,14 Q20,14 20,20 L20,22";
            case "switch": return "M3,7 L20,7 M16,3 L20,7 16,11 M21,17 L4,17 M8,13 L4,17 8,21";
            case "refresh": return "M20,8 A8,8 0 0 0 6,5 L3,8 M3,3 L3,8 8,8 M4,16 A8,8 0 0 0 18,19 L21,16 M16,16 L21,16 21,21";
            case "wallet": return "M4,6 L18,3 18,7 M3,7 L21,7 21,21 3,21 Z M21,12 L15,12 15,17 21,17 M17,14 L18,14";
            case "crown": return "M2,8 L5,20 H19 L22,8 17,12 12,3 7,12 Z M5,23 H19";
            case "award": return "M17,8 A5,5 0 1 1 7,8 A5,5 0 1 1 17,8 M8,12 L7,22 12,19 17,22 16,12";
            case "sort-down": return "M12,3 V21 M6,15 L12,21 18,15";
            case "sort-up": return "M12,21 V3 M6,9 L12,3 18,9";
            case "sort": return "M8,3 V20 M4,7 L8,3 12,7 M16,21 V4 M12,17 L16,21 20,17";
            case "chevron-left": return "M15,5 L8,12 15,19";
            case "chevron-right": return "M9,5 L16,12 9,19";
            case "up": return "M12,20 V4 M5,11 L12,4 19,11 M4,3 H20";
            case "calendar": return "M4,5 H20 V21 H4 Z M8,2 V8 M16,2 V8 M4,10 H20 M8,14 H8.1 M12,14 H12.1 M16,14 H16.1 M8,18 H8.1 M12,18 H12.1";
            case "columns": return "M3,4 H21 V20 H3 Z M9,4 V20 M15,4 V20";
            case "info": return "M21,12 A9,9 0 1 1 3,12 A9,9 0 1 1 21,12 M12,11 V17 M12,7 V7.1";
            case "chevron": return "M5,9 L12,16 19,9";
            case "close": return "M5,5 L19,19 M19,5 L5,19";
            case "back": return "M19,12 H5 M12,5 L5,12 12,19";
            // Uses lowercase relative commands, which Geometry.Parse accepts alongside the
            // absolute commands used by the other keys.
            case "library": return "M2 3h6v6H2z M2 14h6v6H2z M13 14h6v6h-6z M16 2v8 M12 6h8";
            case "steam": return "M21,7 A5,5 0 1 1 11,7 A5,5 0 1 1 21,7 M19,7 A3,3 0 1 1 13,7 A3,3 0 1 1 19,7 M12,9 L7,14 M14,12 L10,17 M10,17 A4,4 0 1 1 2,17 A4,4 0 1 1 10,17 M3,16 L0,14 M8,18 L2,15";
            case "dota": return "M3,3 L21,3 21,21 3,21 Z M6,5 L19,18 M7,7 L17,17 M17,6 L18,9 M6,15 L7,18";
            case "map": return "M3,5 L9,3 15,5 21,3 21,19 15,21 9,19 3,21 Z M9,3 L9,19 M15,5 L15,21";
            case "play": return "M7,3 L21,12 7,21 Z";
            case "folder": return "M3,6 L10,6 12,9 21,9 21,20 3,20 Z M3,9 L3,4 10,4 12,6 20,6 20,9";
            case "link": return "M10,7 L13,4 A5,5 0 0 1 20,11 L17,14 M7,10 L4,13 A5,5 0 0 0 11,20 L14,17 M8,16 L16,8";
            case "download": return "M12,2 L12,16 M6,10 L12,16 18,10 M3,16 L3,22 21,22 21,16";
            case "upload": return "M12,16 L12,2 M6,8 L12,2 18,8 M3,16 L3,22 21,22 21,16";
            case "language": return "M22,12 A10,10 0 1 1 2,12 A10,10 0 1 1 22,12 M2,12 L22,12 M12,2 C5,7 5,17 12,22 C19,17 19,7 12,2";
            case "check": return "M4,12 L10,18 21,5";
            case "clock": return "M21,12 A9,9 0 1 1 3,12 A9,9 0 1 1 21,12 M12,6 V12 L16,14";
            case "chat": return "M21,11 A9,8 0 0 1 8,18 L3,21 4,16 A9,8 0 1 1 21,11 Z";
            case "search": return "M17,10 A7,7 0 1 1 3,10 A7,7 0 1 1 17,10 M15,15 L22,22";
            case "locate": return "M19,12 A7,7 0 1 1 5,12 A7,7 0 1 1 19,12 M12,1 L12,6 M12,18 L12,23 M1,12 L6,12 M18,12 L23,12 M14,12 A2,2 0 1 1 10,12 A2,2 0 1 1 14,12";
            case "history": return "M4,7 A9,9 0 1 1 3,15 M3,3 L3,8 8,8 M12,7 L12,12 16,14";
            case "more": return "M5,7 L12,14 19,7 M5,13 L12,20 19,13";
            case "copy": return "M8,8 L21,8 21,21 8,21 Z M5,16 L3,16 3,3 16,3 16,5";
            case "cut": return "M8,17 A3,3 0 1 1 2,17 A3,3 0 1 1 8,17 M8,7 A3,3 0 1 1 2,7 A3,3 0 1 1 8,7 M8,8 L21,20 M8,16 L21,3";
            case "paste": return "M8,5 L4,5 4,22 20,22 20,5 16,5 M8,2 L16,2 16,7 8,7 Z M8,12 L16,12 M8,16 L16,16";
            case "minimize": return "M4,16 L20,16";
            case "maximize": return "M4,4 L20,4 20,20 4,20 Z";
            case "restore": return "M4,8 L16,8 16,20 4,20 Z M8,5 L8,3 21,3 21,16 19,16";
            case "move": return "M12,2 L12,22 M2,12 L22,12 M8,6 L12,2 16,6 M8,18 L12,22 16,18 M6,8 L2,12 6,16 M18,8 L22,12 18,16";
            case "resize": return "M3,9 L3,3 9,3 M3,3 L10,10 M21,15 L21,21 15,21 M21,21 L14,14";
            // Any unknown key gets this outline, so a mistyped key shows a visible placeholder
            // instead of throwing.
            default: return "M21,12 A9,9 0 1 1 3,12 A9,9 0 1 1 21,12 M9,8 Q12,4 15,8 Q17,11 12,13 L12,15 M12,18 L12,19"; }
        }
        /// <summary>
        /// The Path keeps its 24-unit box and the Viewbox scales it uniformly to size, so the
        /// stroke scales too: at size 15 the factor is 15/24 = 0.625, and the 1.6 stroke draws
        /// about 1.0 wide. Geometry.Parse runs on every call, so each element gets its own
        /// geometry.
        /// </summary>
        internal static FrameworkElement Create(string key, double size, Brush ink) {
            return new Viewbox { Width = size, Height = size, Stretch = Stretch.Uniform, Child = new Path {
                Width = 24, Height = 24, Data = Geometry.Parse(GeometryFor(key)), Stroke = ink, StrokeThickness = 1.6,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round } };
        }
        /// <summary>
        /// Builds the brand mark as vector drawing commands on a 256-unit canvas and returns it as
        /// a 44 by 44 image.
        /// </summary>
        internal static Image RailBrand() {
            DrawingGroup draw = new DrawingGroup();
            DrawingContext context = draw.Open();
            // The transparent square pins the drawing bounds to 0..256, so the image scales the
            // whole canvas rather than only the inked area, and the mark keeps its placement.
            context.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 256, 256));
            // Shifts the first geometry one unit left and 46 units up; the Pop after drawing it
            // removes the shift before the brackets are drawn.
            context.PushTransform(new TranslateTransform(-1, -46));
            Geometry o = Geometry.Parse("M28 64h35l10 10v32l-10 10H28Zm13 12v28h16l4-4V80l-4-4Z M91 64h25l10 10v32l-10 10H91l-10-10V74Zm6 12-4 4v20l4 4h13l4-4V80l-4-4Z M133 64h45v12h-16v40h-13V76h-16Z M194 64h26l9 11v41h-13v-13h-18v13h-13V75Zm7 12-3 4v11h18V80l-3-4Z");
            context.DrawGeometry(ModernControls.Brush("#F3EEE3"), null, o);
            context.Pop();
            Geometry bracket = Geometry.Parse("M20 0h42L53 14H26L14 26v4h34l14 14v12L49 69H13L0 56V20Zm-6 43v8l5 5h24l5-5v-8Z");
            Brush bracketInk = ModernControls.Brush("#E5C485");
            // Stretches the bracket 1.55 times wide and 1.85 times tall and moves it by (23, 90),
            // so the bracket's local point (0, 0) lands at (23, 90) on the canvas.
            context.PushTransform(new MatrixTransform(1.55, 0, 0, 1.85, 23, 90));
            context.DrawGeometry(bracketInk, null, bracket);
            // This offset is applied inside the matrix, so 73 local units become 73 × 1.55 =
            // 113.15 canvas units, and the second copy's origin lands at (136.15, 90).
            context.PushTransform(new TranslateTransform(73, 0));
            context.DrawGeometry(bracketInk, null, bracket);
            // Pushes and pops must balance before Close; these two pops remove the offset first
            // and then the matrix.
            context.Pop();
            context.Pop();
            context.Close();
            DrawingImage source = new DrawingImage(draw);
            // Freezing makes the DrawingImage read-only, so it can be shared and cannot be changed
            // after this point.
            source.Freeze();
            return new Image { Width = 44, Height = 44, Source = source };
        }
        /// <summary>
        /// Builds a button template with the icon for key beside the button's content. Background,
        /// BorderBrush, BorderThickness, Padding and Foreground come from the button through
        /// TemplateBinding, so each button sets its own colors.
        /// </summary>
        internal static ControlTemplate ActionTemplate(string key) {
            // When several triggers are active, the later entry wins, so while pressed the
            // stronger background overrides the hover one. The disabled trigger dims the whole
            // button to 45% opacity. $ICON is a placeholder that is replaced before parsing.
            const string xml = "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
              @"<Border x:Name='b' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='6'>
                <Border x:Name='shine' BorderBrush='Transparent' BorderThickness='0' CornerRadius='4' Margin='1'><StackPanel Orientation='Horizontal' Margin='{TemplateBinding Padding}' HorizontalAlignment='Center' VerticalAlignment='Center'>
                  <Viewbox Width='15' Height='15' Margin='0,0,8,0'><Path Width='24' Height='24' Data='$ICON' Stroke='{TemplateBinding Foreground}' StrokeThickness='1.6' StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round'/></Viewbox><ContentPresenter VerticalAlignment='Center'/>
                </StackPanel></Border></Border><ControlTemplate.Triggers>
                <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='#0BFFFFFF'/></Trigger>
                <Trigger Property='IsPressed' Value='True'><Setter TargetName='b' Property='Background' Value='#16FFFFFF'/><Setter TargetName='shine' Property='Opacity' Value='0.7'/></Trigger>

                <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.45'/></Trigger>
              </ControlTemplate.Triggers></ControlTemplate>";
            // The geometry is pasted into a single-quoted XAML attribute, so geometry strings must
            // contain no apostrophe, '<' or '&'; XamlReader.Parse throws on any malformed result.
            // The template is parsed again on every call.
            return (ControlTemplate)XamlReader.Parse(xml.Replace("$ICON", GeometryFor(key)));
        }
        /// <summary>
        /// Same hover, pressed and disabled behavior as ActionTemplate, but with no icon, a fixed
        /// 1-unit border, and horizontal alignment taken from the button's
        /// HorizontalContentAlignment.
        /// </summary>
        internal static ControlTemplate QuietTemplate() {
            return (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'><Border x:Name='b' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='6'><ContentPresenter Margin='{TemplateBinding Padding}' HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='#0BFFFFFF'/></Trigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='b' Property='Background' Value='#16FFFFFF'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.45'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        }

        /// <summary>
        /// Applies the shared theme to a new menu. The resource keyed by the MenuItem type becomes
        /// the implicit style for every item added later, and SeparatorStyleKey does the same for
        /// separators.
        /// </summary>
        internal static ContextMenu CreateMenu() {
            ContextMenu menu = new ContextMenu { Style = ElectronDesktopTheme.Style("Menu"), Background = ElectronDesktopTheme.Overlay };
            menu.Resources[typeof(MenuItem)] = ElectronDesktopTheme.Style("MenuItem");
            menu.Resources[MenuItem.SeparatorStyleKey] = ElectronDesktopTheme.Style("MenuSeparator");
            ModernControls.ConfigureText(menu);
            ModernControls.InstallScrollStyles(menu.Resources);
            return menu;
        }

        /// <summary>
        /// Returns a menu of cut, copy, paste and select-all items bound to editor.
        /// </summary>
        internal static ContextMenu EditMenu(System.Windows.Controls.Primitives.TextBoxBase editor) {
            ContextMenu menu = CreateMenu();
            // The three arrays are matched by index, so each label sits with its icon and command;
            // the loop runs over labels.Length, so all three arrays must keep the same length.
            string[] labels = { "剪切", "复制", "粘贴", "全选" }; string[] icons = { "cut", "copy", "paste", "check" };
            System.Windows.Input.RoutedUICommand[] commands = { System.Windows.Input.ApplicationCommands.Cut, System.Windows.Input.ApplicationCommands.Copy, System.Windows.Input.ApplicationCommands.Paste, System.Windows.Input.ApplicationCommands.SelectAll };
            for(int i = 0; i < labels.Length; i++) {
                // CommandTarget routes each command to editor instead of the element with keyboard
                // focus, so the editor's own command handling decides whether each item is
                // enabled. Each item gets its own brush.
                MenuItem item = new MenuItem { Header = L.T(labels[i]), Icon = Create(icons[i], 15, new SolidColorBrush(Color.FromRgb(229, 188, 120))), Command = commands[i], CommandTarget = editor };
                menu.Items.Add(item);
            }
            return menu;
        }
        /// <summary>
        /// key is ignored; every call returns whatever ModernControls.InputTemplate returns.
        /// </summary>
        internal static ControlTemplate InputTemplate(string key) { return ModernControls.InputTemplate(); }
        /// <summary>
        /// Unlike ActionTemplate, the icon is concatenated into the markup instead of replaced, the
        /// inner margin is fixed at 12,9 rather than bound to Padding, and hover and pressed use
        /// opaque colors.
        /// </summary>
        internal static ControlTemplate NavigationTemplate(string key) {
            // The x namespace is declared on the Border itself, which is enough for its x:Name
            // because a namespace declaration covers the element that carries it; the triggers
            // reach the Border by that name.
            string xaml = "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Border x:Name='b' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='8'><StackPanel Orientation='Horizontal' Margin='12,9' HorizontalAlignment='Center' VerticalAlignment='Center'><Viewbox Width='16' Height='16' Margin='0,0,8,0'><Path Width='24' Height='24' Data='" + GeometryFor(key) + "' Stroke='{TemplateBinding Foreground}' StrokeThickness='1.6' StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round'/></Viewbox><ContentPresenter VerticalAlignment='Center'/></StackPanel></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='#2C343D'/></Trigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='b' Property='Background' Value='#37424D'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.45'/></Trigger></ControlTemplate.Triggers></ControlTemplate>";
            return (ControlTemplate)XamlReader.Parse(xaml);
        }
        /// <summary>
        /// Icon-only template: it has no ContentPresenter, so the button's Content is never shown.
        /// </summary>
        internal static ControlTemplate RailTemplate(string key) {
            string xml = "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
              @"<Border x:Name='surface' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='2' CornerRadius='10'>
                  <Viewbox Width='22' Height='22' VerticalAlignment='Center' HorizontalAlignment='Center'><Path Width='24' Height='24' Data='$ICON' Stroke='{TemplateBinding Foreground}' StrokeThickness='1.6' StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round'/></Viewbox>
                </Border>
                <ControlTemplate.Triggers>
                  <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='surface' Property='Background' Value='#0DFFFFFF'/><Setter Property='Foreground' Value='#F1EEE8'/></Trigger>
                  <Trigger Property='IsPressed' Value='True'><Setter TargetName='surface' Property='Background' Value='#20FFFFFF'/></Trigger>
                  <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='surface' Property='BorderBrush' Value='#E7CA92'/></Trigger>
                  <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='.45'/></Trigger>
                </ControlTemplate.Triggers>
              </ControlTemplate>";
            // Hovering sets the button's own Foreground, which the Path picks up through
            // TemplateBinding; keyboard focus changes only the border color. As in ActionTemplate,
            // the geometry must not contain characters that would break the quoted attribute.
            return (ControlTemplate)XamlReader.Parse(xml.Replace("$ICON", GeometryFor(key)));
        }
    }
    internal static class WorkspaceQueryDeployment {
        /// <summary>
        /// Constant false; ExplicitIntegration below does not read it.
        /// </summary>
        internal const bool IntegrationPreview = false;
        /// <summary>
        /// Matches the argument exactly and case-sensitively: "--query-live" gives false,
        /// "--query-integration" gives true, and anything else, including null, gives null, so a
        /// caller can tell an unspecified mode apart from an explicit choice.
        /// </summary>
        internal static bool? ExplicitIntegration(string argument) {
            if(argument == "--query-live") return false;
            if(argument == "--query-integration") return true;
            return null;
        }
    }
    /// <summary>
    /// Public mutable fields with no logic or validation; the meaning of Expires and Used is set by
    /// whatever code fills them.
    /// </summary>
    internal sealed class PublicSteamProfile { public string SteamId, Name, Avatar; public long Expires, Used; }
}
