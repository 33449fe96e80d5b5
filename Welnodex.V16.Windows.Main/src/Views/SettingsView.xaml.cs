using System.Windows;
using System.Windows.Controls;
using Welnodex.V16.Windows.Main.ViewModels;
using Welnodex.V16.Windows.PresentationUtility.Names;

namespace Welnodex.V16.Windows.Main.Views
{
	/// <summary>
	/// Interaction logic for SettingsView.xaml
	/// </summary>
	public partial class SettingsView : UserControl
	{
		/// <summary>
		/// View name property, by which the map view finds this view to return to.
		/// </summary>
		public string ViewName => ViewNames.SettingsViewName;
		/// <summary>
		/// Model property.
		/// </summary>
		public SettingsViewModel Model { get; }

		/// <summary>
		/// Default constructor.
		/// </summary>
		/// <param name="viewModel">View model parameter.</param>
		public SettingsView(SettingsViewModel viewModel)
		{
			InitializeComponent();
			DataContext = viewModel;
			Model = viewModel;
			// A PasswordBox offers no bindable password, so it is handed over here.
			pwbPassword.Password = Model.Settings.Password ?? string.Empty;
		}

		private void PasswordChanged(object sender, RoutedEventArgs e)
		{
			Model.Settings.Password = pwbPassword.Password;
		}
	}
}
