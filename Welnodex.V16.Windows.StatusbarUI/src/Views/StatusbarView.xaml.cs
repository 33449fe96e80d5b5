/*
 * Code-behind for the status bar. It uses the injected StatusbarViewModel as DataContext, and on
 * mouse down runs a WPF hit test at the cursor position.
 */
using System.Windows.Input;
using System.Windows.Media;
using Welnodex.V16.Windows.StatusbarUI.ViewModels;

namespace Welnodex.V16.Windows.StatusbarUI.Views
{
    /// <summary>
    /// Interaktionslogik für StatusbarView.xaml
    /// </summary>
    public partial class StatusbarView
    {
        public StatusbarView(StatusbarViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        private void MouseDownEvent(object sender, MouseButtonEventArgs e)
        {
            var point = Mouse.GetPosition(this);
            VisualTreeHelper.HitTest(this, null, HandlerTest, new PointHitTestParameters(point));
        }

        /// <summary>
        /// Returning Continue keeps the hit test walking through every visual under the point
        /// instead of stopping at the topmost one.
        /// </summary>
        public HitTestResultBehavior HandlerTest(HitTestResult result)
        {
            return HitTestResultBehavior.Continue;
        }
    }
}
