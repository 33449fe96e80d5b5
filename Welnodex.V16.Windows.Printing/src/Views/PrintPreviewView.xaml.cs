/*
 * Code-behind of the print preview view. It sets the injected view model as DataContext and sets
 * the child window title from the localized printPreview resource once loaded. Its Document
 * property passes straight through to the viewer control.
 */
using System.Windows.Documents;
using Welnodex.V16.Windows.Printing.ViewModels;
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;

namespace Welnodex.V16.Windows.Printing.Views
{
    /// <summary>
    ///     Interaction logic for PrintPreviewView.xaml
    /// </summary>
    public partial class PrintPreviewView
    {
        public IDocumentPaginatorSource Document
        {
            get { return viewer.Document; }
            set { this.viewer.Document = value; }
        }

        public PrintPreviewView(PrintPreviewViewModel viewModel)
        {
            InitializeComponent();
            this.DataContext = viewModel;

            this.Loaded += (s, e) =>
            {
                ChildWindowHelper.SetWindowTitle(this, ResourceManagerService.GetLocalizedString("MainResource", "printPreview"));
            };
        }
    }
}
