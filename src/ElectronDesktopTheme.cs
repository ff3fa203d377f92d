/*
 * Loads the embedded desktop styles from a XAML resource once per thread and exposes their brushes
 * and styles by key, so dialogs and controls share one palette.
 */
using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace SelreRa
{
    internal static class ElectronDesktopTheme
    {
        /// <summary>
        /// ThreadStatic gives each thread its own dictionary, loaded on that thread's first access,
        /// so a thread's UI uses brushes and styles created on that same thread.
        /// </summary>
        [ThreadStatic] private static ResourceDictionary resources;
        private static ResourceDictionary Resources
        {
            get
            {
                if (resources == null)
                {
                    using (var stream = typeof(ElectronDesktopTheme).Assembly
                        .GetManifestResourceStream("SelreRa.ElectronDesktopTheme.xaml"))
                    {
                        // A missing embedded resource fails on first use instead of producing null
                        // brushes.
                        if (stream == null) throw new InvalidOperationException("Embedded desktop styles are missing.");
                        resources = (ResourceDictionary)XamlReader.Load(stream);
                    }
                }
                return resources;
            }
        }
        /// <summary>
        /// A key absent from the dictionary yields null here, while an entry of another type throws
        /// InvalidCastException.
        /// </summary>
        internal static Brush Ground { get { return (Brush)Resources["Ground"]; } }
        internal static Brush Navigation { get { return (Brush)Resources["Navigation"]; } }
        internal static Brush Room { get { return (Brush)Resources["Room"]; } }
        internal static Brush Overlay { get { return (Brush)Resources["Overlay"]; } }
        internal static Brush Raised { get { return (Brush)Resources["Raised"]; } }
        internal static Brush Ink { get { return (Brush)Resources["Ink"]; } }
        internal static Brush Muted { get { return (Brush)Resources["Muted"]; } }
        internal static Brush Gold { get { return (Brush)Resources["Gold"]; } }
        internal static Brush Line { get { return (Brush)Resources["Line"]; } }
        internal static Brush Focus { get { return (Brush)Resources["Focus"]; } }
        internal static Brush DialogScrim { get { return (Brush)Resources["DialogScrim"]; } }
        internal static Brush Radiant { get { return (Brush)Resources["Radiant"]; } }
        internal static Brush MemberChat { get { return (Brush)Resources["MemberChat"]; } }
        internal static Brush Dire { get { return (Brush)Resources["Dire"]; } }
        internal static Brush DireBorder { get { return (Brush)Resources["DireBorder"]; } }
        internal static Brush Surface { get { return (Brush)Resources["Surface"]; } }
        internal static Brush Accent { get { return (Brush)Resources["Accent"]; } }
        internal static Brush Frame { get { return (Brush)Resources["Frame"]; } }
        /// <summary>
        /// Returns null for an unknown key, which leaves the receiving control's style unset.
        /// </summary>
        internal static Style Style(string key) { return (Style)Resources[key]; }
    }
}
