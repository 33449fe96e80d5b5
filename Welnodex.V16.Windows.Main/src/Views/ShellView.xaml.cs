/*
 * Sets the window title, binds the shell view model and opens the logging window at start when the
 * user setting asks for it. On first render it navigates to the devices page and connects the view
 * model to the connection manager. When LoadingCompleteEvent arrives, it closes the splash shown
 * by App.CreateShell and shows the window. Closing the window closes the logging window and saves
 * the selected LAN gateway.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Welnodex.V16.Core.Interfaces.Utils;
using Welnodex.V16.Windows.MessageService.Messaging;
using Welnodex.V16.Windows.PresentationUtility.Events;
using Welnodex.V16.Windows.Splashscreen;
using MahApps.Metro.Controls;
using Prism.Events;
using Welnodex.V16.Windows.Main.Controller;
using System.Windows.Controls;
using Unity;
using Welnodex.V16.Windows.Main.Properties;
using Welnodex.V16.Core.Interfaces.Services;

namespace Welnodex.V16.Windows.Main.Views
{
	/// <summary>
	/// Interaction logic for ShellView.xaml
	/// </summary>
	public partial class ShellView : MetroWindow
	{

		private IUnityContainer _container;
		private IEventAggregator _eventAggregator;
		private LoggingWindow _loggingWindow;

		public ShellView(ViewModels.ShellViewModel viewModel, IUnityContainer container, IEventAggregator eventAggregator)
		{
			_container = container;
			_eventAggregator = eventAggregator;

			InitializeComponent();
			SetProgramTitle();
			DataContext = viewModel;

			// Closing the logging window also ends its log subscription, so that window does not
			// outlive the shell.
			Closing += (s, e) =>
			{
				if (_loggingWindow != null)
					_loggingWindow.Close();
			};

			if ((bool) Settings.Default["ShowLoggingOnStart"])
				OnShowLoggingClicked(null, null);

			// The closing handler is attached only here, so the LAN gateway is saved only if the
			// window has rendered its content.
			ContentRendered += (s, e) =>
			{
				// Navigate to Home-Page
				container.Resolve<RegionController>().NavigateToTimerOverview();
				container.Resolve<RegionController>().NavigateToTimerList("Devices");
				container.Resolve<RegionController>().NavigateToTimerProgram();

				viewModel.InitProgressbar();
				viewModel.InitInfoMessages();
				Closing += ShellViewClosing;
			};

			eventAggregator.GetEvent<LoadingCompleteEvent>().Subscribe(OnLoadingComplete);
		}

		private void OnLoadingComplete(string obj)
		{
			Splasher.CloseSplash();
			Show();
		}

		private void ShellViewClosing(object sender, CancelEventArgs e)
		{
			_container.Resolve<IDataService>().SaveSelectedLanGateway();
		}

		private void SetProgramTitle()
		{
			mainWindow.Title = "talento smart " + Core.Interfaces.Utils.AppVersion.ApplicationVersion.ShortVersion;
		}

		private void OnShowLoggingClicked(object sender, RoutedEventArgs e)
		{
			// Each click creates a new window. _loggingWindow keeps only the latest one, which is
			// the one closed together with the shell.
			_loggingWindow = new LoggingWindow(_eventAggregator);
			_loggingWindow.Show();
		}

		private void OnOpenLogFolderClicked(object sender, RoutedEventArgs e)
		{
			// This opens %AppData%\Welnodex\V16\Log in the shell's default handler for folders.
			Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Welnodex", "V16", "Log")) { UseShellExecute = true });
		}
	}
}
