/*
 * View model behind the print preview popup. When Prism navigates to it, it builds either a timer
 * program document or a one-page chart document. It writes the chosen paginator into a temporary
 * XPS file and exposes the resulting fixed document sequence through Document. Navigating away
 * removes the view from PopupRegion, and CloseCommand closes the hosting child window.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Xps.Packaging;
using Prism.Commands;
using Prism.Regions;
using Unity;
using Welnodex.V16.Core.Interfaces.Helper;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Windows.Printing.Controler;
using Welnodex.V16.Windows.Printing.Handler;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;

namespace Welnodex.V16.Windows.Printing.ViewModels
{
    public class PrintPreviewViewModel : ViewModelBase, INavigationAware
    {
        private IUnityContainer _container;
        private readonly IDataService _dataService;

        /// <summary>
        /// Set by the two preview builders and announced once per navigation. It stays null if
        /// neither builder produces a document.
        /// </summary>
        private IDocumentPaginatorSource _document;
        public IDocumentPaginatorSource Document { get => _document; }

        private ICommand _closeCommand;

        /// <summary>
        /// A fixed page size in device-independent units for program printouts; chart printouts
        /// take their size from the print dialog instead.
        /// </summary>
        private const int _printableAreaWidth = 816;
        private const int _printableAreaHeight = 1056;

        public PrintPreviewViewModel(IUnityContainer container, IDataService dataService)
        {
            _container = container;
            _dataService = dataService;
        }

        private void ShowPrintProgramPreview()
        {
            var paginator = new TimerProgramDocumentPaginator()
            {
                TimerProgram = _dataService.SelectedTimer.TimerProgram,
                TimerSettings = _dataService.SelectedTimer.TimerSettings,
                PageSize = new Size(_printableAreaWidth, _printableAreaHeight)
            };

            // The temporary name carries a number from 0 to 19, so previews share at most twenty
            // file names. Any leftover file with that name is deleted first.
            var randomNumber = new Random().Next(20);
            var fileName = Path.Combine(Path.GetTempPath(), $"WelnodexV16ProgramPrint{randomNumber}.tmp");

            File.Delete(fileName);
            using (XpsDocument doc = new XpsDocument(fileName, FileAccess.ReadWrite))
            {
                var xpsDocumentWriter = XpsDocument.CreateXpsDocumentWriter(doc);
                // This first write runs the paginator before InitPrograms, and its file is deleted
                // below.
                xpsDocumentWriter.Write(paginator);
            }

            // delete file
            File.Delete(fileName);

            // init printing (calcule entries per page)
            paginator.InitPrograms();

            // The second write produces the document that is kept. Its sequence is read while the
            // package is still open.
            using (XpsDocument doc = new XpsDocument(fileName, FileAccess.ReadWrite))
            {
                var xpsDocumentWriter = XpsDocument.CreateXpsDocumentWriter(doc);
                xpsDocumentWriter.Write(paginator);
                _document = doc.GetFixedDocumentSequence();
            }
        }

        private void ShowPrintChartPreview(BitmapImage chartImage, ChartParameter chartParameters)
        {
            // The dialog is created only to read its printable area; it is not shown here.
            var printDialog = new System.Windows.Controls.PrintDialog();
            var paginator = new ChartImageDocumentPaginator()
            {
                TimerSettings = _dataService.SelectedTimer.TimerSettings,
                PageSize = new Size(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight),
                ChartParameters = chartParameters,
                ChartImage = chartImage
            };

            var randomNumber = new Random().Next(20);
            var fileName = Path.Combine(Path.GetTempPath(), $"WelnodexV16ChartPrint{randomNumber}.tmp");

            File.Delete(fileName);
            using (XpsDocument doc = new XpsDocument(fileName, FileAccess.ReadWrite))
            {
                var xpsDocumentWriter = XpsDocument.CreateXpsDocumentWriter(doc);
                xpsDocumentWriter.Write(paginator);
                _document = doc.GetFixedDocumentSequence();
            }
        }

        #region INavigationAware implementation
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // An empty parameter string selects the program preview; any parameters mean a chart
            // preview.
            if (string.IsNullOrEmpty(navigationContext.Parameters.ToString()))
            {
                // program print
                ShowPrintProgramPreview();
            }
            else
            {
                // channel print
                var chartImage = (BitmapImage)navigationContext.Parameters["ChartImage"];
                var parameters = (ChartParameter)navigationContext.Parameters["ChartParameters"];
                // The chart preview is built only when both entries are present; otherwise
                // Document keeps its previous value.
                if (chartImage != null && parameters != null)
                {
                    ShowPrintChartPreview(chartImage, parameters);
                }
            }
            // The view's DocumentViewer is bound to Document.
            NotifyPropertyChanged(nameof(Document));
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning true lets Prism reuse this instance for later navigations to the view.
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // Removes the preview view from PopupRegion when navigation leaves it.
            _container.Resolve<RegionController>().RemoveView("PopupRegion", ViewNames.PrintPreviewViewName);
        }

        #endregion //INavigationAware implementation


        #region CloseCommand
        public ICommand CloseCommand
        {
            get
            {
                // Created on first access and reused after that.
                return _closeCommand ?? (_closeCommand = new DelegateCommand<object>(Close));
            }
        }
        private void Close(object obj)
        {
            // The command parameter must be the hosting ChildWindow; any other object makes the
            // cast throw.
            var childWindow = (MahApps.Metro.SimpleChildWindow.ChildWindow)obj;
            childWindow.IsOpen = false;
        }
        #endregion //CloseCommand
    }
}
