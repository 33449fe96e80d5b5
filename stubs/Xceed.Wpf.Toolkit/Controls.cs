// Stand-in for the Xceed WPF Toolkit (Xceed.Wpf.Toolkit): the input controls the program's XAML
// and code use, as plain WPF text boxes.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
[assembly: XmlnsPrefix("http://schemas.xceed.com/wpf/xaml/toolkit", "xctk")]

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Time entry (duration, pause).
    /// </summary>
    public class TimePicker : TextBox
    {
    }

    /// <summary>
    /// Text box for masked entry (IP address).
    /// </summary>
    public class MaskedTextBox : TextBox
    {
    }
}
