// Stand-in for MaterialDesignThemes.Wpf.TimePicker (MaterialDesignThemes.Wpf): a time entry
// whose Text the program reads when it loses focus.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
[assembly: XmlnsPrefix("http://materialdesigninxaml.net/winfx/xaml/themes", "materialDesign")]

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Time entry as a text box (Text, LostFocus).
    /// </summary>
    public class TimePicker : TextBox
    {
    }
}
