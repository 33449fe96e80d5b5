using System.Windows;
using System.Windows.Controls;
using Welnodex.V16.Windows.LanGatewayListUI.ViewModels;

namespace Welnodex.V16.Windows.LanGatewayListUI.Views
{
    /// <summary>
    /// Interaction logic for AwsLoginView.xaml
    /// </summary>
    public partial class AwsLoginView : UserControl
    {
        public string ViewName => PresentationUtility.Names.ViewNames.AwsLoginViewName;

        public AwsLoginViewModel Model { get; }

        public AwsLoginView(AwsLoginViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            Model = viewModel;
        }

        /// <summary>
        /// A PasswordBox offers its text to no binding, so it is handed to the model here.
        /// </summary>
        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            Model.Password = ((PasswordBox)sender).Password;
        }
    }
}
