// Stand-in for MahApps.Metro.Controls (MahApps.Metro): the window and tab control the program's
// XAML uses, as plain WPF controls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]
[assembly: XmlnsPrefix("http://metro.mahapps.com/winfx/xaml/controls", "mah")]

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// The application's window type.
    /// </summary>
    public class MetroWindow : Window
    {
    }

    /// <summary>
    /// Tab control whose tab changes the real library animates; here a plain TabControl.
    /// </summary>
    public class MetroAnimatedTabControl : TabControl
    {
    }
}
