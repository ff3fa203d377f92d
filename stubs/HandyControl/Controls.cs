/*
 * Stand-in for the HandyControl WPF library (no package registry here serves it). It holds only the
 * types the launcher names: the BorderElement.CornerRadius attached property, SearchBar and
 * MessageBox, plus the namespaces the launcher's files import; Themes/ holds the two theme
 * dictionaries ModernControls merges.
 */
using System.Windows;
using System.Windows.Controls;

namespace HandyControl.Controls
{
    public static class BorderElement
    {
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.RegisterAttached(
            "CornerRadius", typeof(CornerRadius), typeof(BorderElement),
            new FrameworkPropertyMetadata(default(CornerRadius), FrameworkPropertyMetadataOptions.Inherits));

        public static void SetCornerRadius(DependencyObject element, CornerRadius value) => element.SetValue(CornerRadiusProperty, value);

        public static CornerRadius GetCornerRadius(DependencyObject element) => (CornerRadius)element.GetValue(CornerRadiusProperty);
    }

    public class SearchBar : TextBox
    {
    }

    public class MessageBox : Window
    {
    }
}

namespace HandyControl.Data
{
    internal static class NamespaceMarker { }
}

namespace HandyControl.Themes
{
    internal static class NamespaceMarker { }
}

namespace HandyControl.Tools
{
    internal static class NamespaceMarker { }
}

namespace HandyControl.Tools.Extension
{
    internal static class NamespaceMarker { }
}

namespace HandyControl.Properties.Langs
{
    internal static class NamespaceMarker { }
}
