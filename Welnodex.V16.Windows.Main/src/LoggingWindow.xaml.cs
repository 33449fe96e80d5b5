/*
 * Shows log lines published through the event aggregator in a text box, keeping the caret and the
 * view at the end. The subscription is dropped when the window closes, and a checkbox stores
 * whether the window opens at startup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Welnodex.V16.Windows.Main.Properties;
using Welnodex.V16.Windows.PresentationUtility.Events;
using MahApps.Metro.Controls;
using Prism.Events;

namespace Welnodex.V16.Windows.Main
{
	/// <summary>
	/// Interaction logic for LoggingWindow.xaml
	/// </summary>
	public partial class LoggingWindow : MetroWindow
	{
		public LoggingWindow(IEventAggregator eventAggregator)
		{
			InitializeComponent();

			Closing += (s, e) => { eventAggregator.GetEvent<LoggingEvent>().Unsubscribe(OnLogging); };
			eventAggregator.GetEvent<LoggingEvent>().Subscribe(OnLogging);

			cbShowOnStart.IsChecked = (bool)Settings.Default["ShowLoggingOnStart"];
		}

		void OnLogging(string log)
		{
			// Invoke runs synchronously on the UI thread, so the publisher waits until the line
			// has been appended.
			Application.Current.Dispatcher.Invoke(() =>
			{
				tbLogging.AppendText(log + Environment.NewLine);
				tbLogging.Focus();
				tbLogging.CaretIndex = tbLogging.Text.Length;
				tbLogging.ScrollToEnd();
			});
		}

		private void cbShowOnStart_Checked(object sender, RoutedEventArgs e)
		{
			Settings.Default["ShowLoggingOnStart"] = cbShowOnStart.IsChecked;
			Settings.Default.Save();
		}
	}
}
