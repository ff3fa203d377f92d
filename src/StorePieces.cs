/*
 * Small pieces the store surface reads: the season-pass reward card look (PassRewardStyle) and the
 * whole-number reading of a text box (DesktopWindow.TextValue) that the coupon quantity uses.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace SelreRa
{
    internal static class PassRewardStyle
    {
        internal static Brush RemarkInk { get { return ModernControls.Brush("#A8BDC8"); } }
        internal static Brush ClaimInk { get { return ModernControls.Brush("#172029"); } }
        internal static Brush ClaimedInk { get { return ModernControls.Brush("#A9D5BB"); } }
        internal static Style Card { get { return ElectronDesktopTheme.Style("DialogButton"); } }
    }

    internal static class DesktopWindow
    {
        /// <summary>
        /// The text as a whole number held to minimum..maximum; fallback when it is not one.
        /// </summary>
        internal static int TextValue(string text, int minimum, int maximum, int fallback)
        {
            int value;
            if (!int.TryParse((text ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value)) return fallback;
            return value < minimum ? minimum : value > maximum ? maximum : value;
        }
    }
}
