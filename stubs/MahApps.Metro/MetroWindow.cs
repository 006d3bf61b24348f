/*
 * Stand-in for the MahApps.Metro package, which the package registry here does not serve. It holds
 * only what the launcher uses: the XAML namespace of its controls and MetroWindow with
 * ShowTitleBar, whose false hides the window's title bar.
 */
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        public bool ShowTitleBar
        {
            get => WindowStyle != WindowStyle.None;
            set => WindowStyle = value ? WindowStyle.SingleBorderWindow : WindowStyle.None;
        }
    }
}
