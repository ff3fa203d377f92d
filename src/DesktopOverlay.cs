/*
 * Builds themed dialog and popover pieces: text blocks, styled action buttons, a centred surface
 * that keeps keyboard focus cycling inside it, and a footer with a top rule. Dialog combines them
 * into a heading, scrolling content and an optional footer. Fit keeps a surface within its host
 * window for as long as the surface is loaded.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace SelreRa
{
    internal static class DesktopOverlay
    {
        internal static TextBlock Title(string text)
        {
            return new TextBlock { Text = text, FontFamily = FmRoomStyle.BodyFont,
                Style = ElectronDesktopTheme.Style("DialogTitle") };
        }

        internal static TextBlock Body(string text)
        {
            return new TextBlock { Text = text, FontFamily = FmRoomStyle.BodyFont,
                Style = ElectronDesktopTheme.Style("DialogBody") };
        }

        internal static void ActionButton(Button button, bool primary = false, bool danger = false)
        {
            // Danger wins over primary when both are set.
            button.Style = ElectronDesktopTheme.Style(danger ? "DialogDangerButton"
                : primary ? "DialogPrimaryButton" : "DialogButton");
            button.FontFamily = FmRoomStyle.BodyFont;
            button.FontSize = 14;
            button.MinHeight = 40;
            button.Padding = new Thickness(16, 8, 16, 8);
            button.FocusVisualStyle = ElectronDesktopTheme.Style("DialogKeyboardFocus");
        }

        internal static Border Surface(UIElement content, double width, bool popover = false)
        {
            // A NaN width lets the surface size to its content with no width cap; a fixed width
            // also becomes the cap, which Fit may lower later.
            var border = new Border { Child = content, Width = width,
                MaxWidth = double.IsNaN(width) ? double.PositiveInfinity : width,
                Style = ElectronDesktopTheme.Style(popover ? "PopoverSurface" : "DialogSurface"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            ModernControls.ConfigureText(border);
            // Cycling both Tab and Ctrl+Tab keeps focus from leaving the surface into the page
            // behind it.
            KeyboardNavigation.SetTabNavigation(border, KeyboardNavigationMode.Cycle);
            KeyboardNavigation.SetControlTabNavigation(border, KeyboardNavigationMode.Cycle);
            return border;
        }

        internal static Border Footer(UIElement actions)
        {
            return new Border { Child = actions, Padding = new Thickness(0, 16, 0, 0),
                Margin = new Thickness(0, 20, 0, 0), BorderBrush = ElectronDesktopTheme.Line,
                BorderThickness = new Thickness(0, 1, 0, 0) };
        }

        internal static Border Dialog(string title, UIElement content, UIElement actions,
            double width = 480)
        {
            var layout = new DockPanel();
            var heading = Title(title);
            heading.Margin = new Thickness(0, 0, 0, 16);
            DockPanel.SetDock(heading, Dock.Top);
            layout.Children.Add(heading);
            if (actions != null)
            {
                var footer = Footer(actions);
                DockPanel.SetDock(footer, Dock.Bottom);
                layout.Children.Add(footer);
            }
            var scroller = new ScrollViewer { Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Style = ElectronDesktopTheme.Style("DesktopScrollViewer") };
            // Added last, so DockPanel's default last-child fill gives the scroller whatever space
            // the heading and footer leave.
            layout.Children.Add(scroller);
            var surface = Surface(layout, width);
            // The heading is kept in the surface's resources so Heading can return it later from
            // the surface alone.
            surface.Resources["DesktopDialogHeading"] = heading;
            AutomationProperties.SetName(surface, title);
            return surface;
        }

        internal static TextBlock Heading(Border frame)
        {
            // Returns null for a frame that Dialog did not build.
            return frame.Resources["DesktopDialogHeading"] as TextBlock;
        }

        internal static void Fit(Border frame, FrameworkElement host, double inset = 24)
        {
            // Prevents subscribing twice when the frame is loaded again after being unloaded or
            // when Loaded fires more than once.
            bool listening = false;
            Action arrange = delegate
            {
                // A zero size, as before the host's first layout, leaves the previous limit in
                // place. Example: a 600-wide host with the default inset gives MaxWidth 552, and a
                // 30-wide host gives Math.Max(1, -18) = 1.
                if (host.ActualWidth > 0)
                    frame.MaxWidth = Math.Max(1, host.ActualWidth - inset * 2);
                if (host.ActualHeight > 0)
                    frame.MaxHeight = Math.Max(1, host.ActualHeight - inset * 2);
            };
            var resized = new SizeChangedEventHandler(delegate { arrange(); });
            frame.Loaded += delegate
            {
                if (!listening) { host.SizeChanged += resized; listening = true; }
                arrange();
            };
            frame.Unloaded += delegate
            {
                // Detaching on unload stops the host from keeping the frame and its handler
                // referenced after the frame leaves the tree.
                if (listening) { host.SizeChanged -= resized; listening = false; }
            };
        }
    }
}
