/*
 * Holds the shared look of the room screens: fixed brushes, fonts, embedded images and control
 * templates. Every colour comes from a hex string passed to ModernControls.Brush. Each button kind
 * has a background, a border and an ink colour, chosen by three parallel string lookups.
 * ButtonStyle combines those three into one Style per kind and caches it. Images and button styles
 * are built on first request and kept in static dictionaries for the life of the process. The
 * templates are parsed from XAML text when the class is first touched, so a malformed template
 * string makes the type initializer throw, and with it every member of the class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Markup;

namespace SelreRa {
    internal static class FmRoomStyle {
        /// <summary>
        /// Every colour in the class passes through here. Gradient casts the results to
        /// SolidColorBrush, so B must return a solid brush for any string that Gradient gives it.
        /// </summary>
        static Brush B(string value) { return ModernControls.Brush(value); }
        static Brush Gradient(string first, string last) {
            // The 90-degree angle runs the gradient from first at the top to last at the bottom.
            // Freezing makes the brush immutable, so one instance can be shared by many controls
            // and threads.
            LinearGradientBrush brush = new LinearGradientBrush(((SolidColorBrush)B(first)).Color, ((SolidColorBrush)B(last)).Color, 90);
            brush.Freeze(); return brush;
        }
        /// <summary>
        /// Ink holds the same colour that KindInk falls back to, and Focus holds the hover and
        /// focus border colour written into the parsed templates. The templates keep their own
        /// copies of that hex text, so changing either field alone does not restyle them.
        /// </summary>
        internal static readonly Brush Ink = B("#EDF6FA"), Secondary = B("#B5C8D4"), ModeTipInk = B("#DBE4EC"), RatingRangeInk = B("#FFE1A0"), Border = B("#485360"), Gold = B("#F0CE83"), HeaderGold = B("#E6C178"), Focus = B("#B7D9E6");
        /// <summary>
        /// Roster, EmptySeat and OccupiedSeat are transparent, so among the seat brushes only
        /// SelfSeat paints a colour. Eight-digit colours carry the alpha byte first, as WPF reads
        /// #AARRGGBB. Menu and MenuBorder repeat the colours hard-coded in menuTemplate, which does
        /// not bind to them.
        /// </summary>
        internal static readonly Brush Roster = Brushes.Transparent, EmptySeat = Brushes.Transparent, OccupiedSeat = Brushes.Transparent, SelfSeat = B("#332A5143"), ReadyAccepted = B("#9ABD89"), ReadyWaiting = B("#687B88"), ReadyUnavailable = B("#C28D65"), Floor = B("#121923"), CurrentFloor = B("#141B24"),
            FloorBorder = B("#3C4857"), CurrentFloorBorder = B("#786746"), Capacity = B("#111923"), CapacityBorder = B("#657283"), StatusGold = B("#D7B56B"), PrimaryInk = B("#18262D"), FullInk = B("#F0DCA9"),
            FullBorder = B("#A18F61"), Private = B("#542830"), PrivateBorder = B("#AD6067"), PrivateInk = B("#FFABA7"), Radiant = B("#85D0B5"), Dire = B("#E4AAA3"), FooterInk = B("#D8C394"), AccessHint = B("#9DB2BD"), FreeInk = B("#C9EAFF"), ShuffleInk = B("#FFDCAC"),
            SelectArrow = B("#344353"), SelectArrowBorder = B("#687C90"), Menu = B("#1D303C"), MenuBorder = B("#8BA4AD"), Room = Gradient("#1E2630", "#151B23"), Current = Gradient("#202832", "#171E27"), RoomHover = Gradient("#28323E", "#1B232E"),
            Header = Gradient("#303B48", "#242D38"), CurrentHeader = Gradient("#3B382E", "#242B34");
        /// <summary>
        /// TitleFont refers to the very same FontFamily as BodyFont.
        /// </summary>
        internal static readonly FontFamily BodyFont = ModernControls.DesktopFont, TitleFont = BodyFont;
        /// <summary>
        /// Loads the embedded PNG named "SelreRa.FmRoom.&lt;name&gt;.png", decoded at the given
        /// pixel width, and returns null when no such resource exists. The cache key is the name
        /// alone, so after Asset("seat", 32) a later Asset("seat", 64) returns the 32-pixel image.
        /// A missing resource is not cached and is looked up again on every call.
        /// </summary>
        internal static BitmapSource Asset(string name, int pixels) {
            BitmapSource cached;
            if (images.TryGetValue(name, out cached)) return cached;
            using (Stream stream = typeof(FmRoomStyle).Assembly.GetManifestResourceStream("SelreRa.FmRoom." + name + ".png")) {
                if (stream == null) return null;
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole image during EndInit. The using block needs that,
                // because it closes the stream right after.
                image.CacheOption = BitmapCacheOption.OnLoad;
                // Only the width is fixed; with DecodePixelHeight unset, WPF keeps the aspect
                // ratio.
                image.DecodePixelWidth = pixels;
                image.StreamSource = stream;
                image.EndInit();
                // Frozen so the cached bitmap can be handed to any number of Image controls.
                image.Freeze();
                images[name] = image;
                return image;
            }
        }
        /// <summary>
        /// Chooses a kind's face colour through a chain of string tests, and any unknown kind,
        /// including an empty one, gets the last colour. ready-accept and pager get a vertical
        /// gradient built anew on every call, while the other kinds get a solid colour. The profile
        /// colour has a zero alpha byte, so its face is see-through, and free and shuffle share one
        /// colour.
        /// </summary>
        internal static Brush KindBackground(string kind) { return kind == "ready-accept" ? Gradient("#8F3B2C", "#562720") : kind == "ready-decline" ? B("#26313D") : kind == "danger" ? B("#71382F") : kind == "pager" ? Gradient("#294D60", "#142E40") : B(kind == "private" ? "#582323" : kind == "visibility" ? "#263B47" : kind == "fun" ? "#163D3C" : kind == "rank" ? "#503719" : kind == "full" ? "#173953" : kind == "connected" ? "#263E28" : kind == "free" ? "#263640" : kind == "shuffle" ? "#263640" : kind == "primary" ? "#C7A45D" : kind == "neutral" ? "#294555" : kind == "profile" ? "#00111820" : "#293440"); }
        /// <summary>
        /// Border colours follow the same kinds in the same order. The profile border is fully
        /// transparent, and ButtonStyle also gives that kind zero thickness.
        /// </summary>
        internal static Brush KindBorder(string kind) { return B(kind == "ready-accept" ? "#C89A61" : kind == "ready-decline" ? "#687B8B" : kind == "danger" ? "#B37B70" : kind == "pager" ? "#658A9B" : kind == "private" ? "#BA5D62" : kind == "visibility" ? "#6C8492" : kind == "fun" ? "#55C8B2" : kind == "rank" ? "#E1B251" : kind == "full" ? "#6196BF" : kind == "connected" ? "#789E62" : kind == "free" ? "#627783" : kind == "shuffle" ? "#627783" : kind == "primary" ? "#EFD499" : kind == "neutral" ? "#587E91" : kind == "profile" ? "#00111820" : "#687889"); }
        /// <summary>
        /// Text colour per kind. visibility, neutral and profile have no case of their own and fall
        /// through to the default, the same value as Ink.
        /// </summary>
        internal static Brush KindInk(string kind) { return B(kind == "ready-accept" ? "#FFEDCA" : kind == "ready-decline" ? "#D6E0E7" : kind == "danger" ? "#FFF0EA" : kind == "pager" ? "#E4D6B4" : kind == "private" ? "#FF9B9B" : kind == "fun" ? "#8FF0D5" : kind == "rank" ? "#FFDC86" : kind == "full" ? "#B5DDFF" : kind == "connected" ? "#D0EFA5" : kind == "free" ? "#E6CB8D" : kind == "shuffle" ? "#E6CB8D" : kind == "primary" ? "#17222B" : "#EDF6FA"); }
        /// <summary>
        /// Filled lazily, keyed by asset name and by button kind; entries are never removed.
        /// </summary>
        static Dictionary<string, BitmapSource> images = new Dictionary<string, BitmapSource>();
        static Dictionary<string, Style> styles = new Dictionary<string, Style>();
        /// <summary>
        /// Parses the button template and replaces every occurrence of the default focus colour
        /// with focus, which changes both the hover border and the keyboard-focus border. Passing
        /// the default colour leaves the text unchanged. Hover only highlights while the button is
        /// enabled, and pressing dims the whole face, content included, to 90% opacity. Content is
        /// always centred vertically, while its horizontal placement follows
        /// HorizontalContentAlignment.
        /// </summary>
        static ControlTemplate CreateButtonTemplate(string focus) { return (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'><Border x:Name='b' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='2'><ContentPresenter TextBlock.TextAlignment='Center' Margin='{TemplateBinding Padding}' HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><MultiTrigger><MultiTrigger.Conditions><Condition Property='IsEnabled' Value='True'/><Condition Property='IsMouseOver' Value='True'/></MultiTrigger.Conditions><Setter TargetName='b' Property='BorderBrush' Value='#B7D9E6'/></MultiTrigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='b' Property='Opacity' Value='0.9'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='#B7D9E6'/></Trigger></ControlTemplate.Triggers></ControlTemplate>".Replace("#B7D9E6", @focus)); }
        /// <summary>
        /// The one template shared by every kind except ready-accept, which gets its own parsed
        /// copy with a different focus colour.
        /// </summary>
        static readonly ControlTemplate template = CreateButtonTemplate("#B7D9E6");
        /// <summary>
        /// The ScrollViewer must keep the name PART_ContentHost, because TextBox puts its editable
        /// text into the element with that name. The border lights up while focus is anywhere
        /// inside the box.
        /// </summary>
        internal static readonly ControlTemplate InputTemplate = (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='TextBox'><Border x:Name='b' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='2'><ScrollViewer x:Name='PART_ContentHost'/></Border><ControlTemplate.Triggers><Trigger Property='IsKeyboardFocusWithin' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='#B7D9E6'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter Property='Foreground' Value='#8DA4B2'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        /// <summary>
        /// Colours are written into the XAML rather than bound, so this template does not draw the
        /// Background and BorderBrush that CreateMenu sets. Arrow keys wrap from the last item back
        /// to the first.
        /// </summary>
        static readonly ControlTemplate menuTemplate = (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ContextMenu'><Border Background='#1D303C' BorderBrush='#8BA4AD' BorderThickness='1' CornerRadius='3' Padding='4'><ScrollViewer CanContentScroll='True' VerticalScrollBarVisibility='Auto'><ItemsPresenter KeyboardNavigation.DirectionalNavigation='Cycle'/></ScrollViewer></Border></ControlTemplate>");
        /// <summary>
        /// The first 18-pixel column holds a check mark that is Hidden rather than Collapsed, so
        /// checked and unchecked headers stay aligned. Highlighted items get the neutral-kind face
        /// and the focus border colour.
        /// </summary>
        static readonly ControlTemplate menuItemTemplate = (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='MenuItem'><Border x:Name='b' Background='Transparent' BorderBrush='Transparent' BorderThickness='1' Padding='8,5'><Grid><Grid.ColumnDefinitions><ColumnDefinition Width='18'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions><TextBlock x:Name='check' Text='✓' Visibility='Hidden' Foreground='#F0CE83'/><ContentPresenter Grid.Column='1' ContentSource='Header' RecognizesAccessKey='True' VerticalAlignment='Center'/></Grid></Border><ControlTemplate.Triggers><Trigger Property='IsHighlighted' Value='True'><Setter TargetName='b' Property='Background' Value='#294555'/><Setter TargetName='b' Property='BorderBrush' Value='#B7D9E6'/></Trigger><Trigger Property='IsChecked' Value='True'><Setter TargetName='check' Property='Visibility' Value='Visible'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter Property='Foreground' Value='#8DA4B2'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        /// <summary>Creates a theme-independent frameless context menu.</summary>
        internal static ContextMenu CreateMenu() {
            // Each call builds a new menu with its own MenuItem style. That style gives every item
            // added to the menu this template, the default ink and a minimum height of 32.
            ContextMenu menu = new ContextMenu { Template = menuTemplate, Background = Menu, Foreground = Ink, BorderBrush = MenuBorder };
            Style style = new Style(typeof(MenuItem));
            style.Setters.Add(new Setter(Control.TemplateProperty, menuItemTemplate));
            style.Setters.Add(new Setter(Control.ForegroundProperty, Ink));
            style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 32.0));
            menu.ItemContainerStyle = style;
            return menu;
        }
        /// <summary>
        /// Returns the cached Style for a kind, building it on first use from the three kind
        /// lookups. kind must not be null, because the dictionary rejects null keys, and local
        /// values set on a button still override these setters. For example,
        /// ButtonStyle("ready-decline") uses the shared template, a solid face and a 1-pixel
        /// border. Because the kind starts with "ready-", it also gets the ready set of disabled
        /// colours, and a second call returns the same Style object.
        /// </summary>
        internal static Style ButtonStyle(string kind) {
            Style result;
            if (styles.TryGetValue(kind, out result)) return result;
            result = new Style(typeof(Button));
            result.Setters.Add(new Setter(Control.TemplateProperty, kind == "ready-accept" ? CreateButtonTemplate("#F1CD8F") : template));
            result.Setters.Add(new Setter(Control.BackgroundProperty, KindBackground(kind)));
            result.Setters.Add(new Setter(Control.ForegroundProperty, KindInk(kind)));
            result.Setters.Add(new Setter(Control.BorderBrushProperty, KindBorder(kind)));
            // Only profile is drawn without a border.
            result.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(kind == "profile" ? 0 : 1)));
            result.Setters.Add(new Setter(Control.FontSizeProperty, 15.0));
            // Stretch reaches the template's ContentPresenter, so content fills the button's width
            // while its text stays centred.
            result.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            // A style trigger outranks the style's own setters, so while the button is disabled
            // these colours replace the kind's colours. Kinds whose names start with "ready-"
            // share one disabled set, and all other kinds share the other.
            Trigger disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(Control.ForegroundProperty, B(kind.StartsWith("ready-", StringComparison.Ordinal) ? "#94A4B0" : "#8DA4B2")));
            disabled.Setters.Add(new Setter(Control.BackgroundProperty, B(kind.StartsWith("ready-", StringComparison.Ordinal) ? "#222C35" : "#142630")));
            disabled.Setters.Add(new Setter(Control.BorderBrushProperty, B(kind.StartsWith("ready-", StringComparison.Ordinal) ? "#465662" : "#3B515D")));
            result.Triggers.Add(disabled);
            styles[kind] = result;
            return result;
        }
    }
}
