/*
 * Holds the main window's state: four navigation commands, progress bar values and a list of timed
 * notifications. Navigation goes through RegionController. It is refused while the connection
 * manager is connecting or, for devices, when Bluetooth is missing, and a refusal re-checks a
 * toggle flag so the selection returns to a non-device view. Once the shell calls InitProgressbar
 * and InitInfoMessages, connection manager events drive the progress values and turn errors into
 * message boxes or timed notifications.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Events;
using Welnodex.V16.Windows.Main.Controller;
using Welnodex.V16.Windows.MessageService.Messaging;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Prism.Commands;
using Prism.Events;
using Unity;

namespace Welnodex.V16.Windows.Main.ViewModels
{
	public class ShellViewModel : ViewModelBase
	{
		private readonly IUnityContainer _container;
		private IEventAggregator _eventAggregator;
		private ICommand _templatesCommand;
		private ICommand _devicesCommand;
		private ICommand _settingsCommand;
		private ICommand _lanGatewaysCommand;
		private bool _isProcessing;
		private bool _checkTemplates;
		private bool _checkSettings;
		private bool _checkLanGateways;
		private bool _checkDevices;
		private string _progressText;
		private string _progressMessage;
		private int _progressPercentage;
		private ObservableCollection<TimedInfoMessage> _infoMessages;
		private IConnectionManager _connectionManager;
		/// <summary>
		/// Records the last non-device view that was opened, so a refused switch to devices can
		/// re-select it. Devices has no entry because it is never the fallback.
		/// </summary>
		private LastView _lastView = LastView.Templates;

		public ICommand DevicesCommand
		{
			// Each command is created on first read and then cached, so every read returns the
			// same instance.
			get { return _devicesCommand ?? (_devicesCommand = new DelegateCommand<object>(OpenDevicesOverview)); }
		}

		public ICommand TemplatesCommand
		{
			get { return _templatesCommand ?? (_templatesCommand = new DelegateCommand<object>(OpenTemplatesOverview)); }
		}

		public ICommand SettingsCommand
		{
			get { return _settingsCommand ?? (_settingsCommand = new DelegateCommand<object>(OpenApplicationSettings)); }
		}

		public ICommand LanGatewaysCommand
		{
			get { return _lanGatewaysCommand ?? (_lanGatewaysCommand = new DelegateCommand<object>(OpenLanGatewaysOverview)); }
		}

		public bool HasBluetooth
		{
			get { return WindowsVersion.HasBluetooth; }
		}

		public string ProgressText
		{
			get { return _progressText; }
			set
			{
				_progressText = value;
				NotifyPropertyChanged("ProgressText");
			}
		}

		public string ProgressMessage
		{
			get { return _progressMessage; }
			set
			{
				_progressMessage = value;
				NotifyPropertyChanged("ProgressMessage");
			}
		}

		public int ProgressPercentage
		{
			get { return _progressPercentage; }
			set
			{
				_progressPercentage = value;
				NotifyPropertyChanged("ProgressPercentage");
			}
		}

		public bool IsProcessing
		{
			get { return _isProcessing; }
			set
			{
				_isProcessing = value;
				NotifyPropertyChanged("IsProcessing");
			}
		}

		public ObservableCollection<TimedInfoMessage> InfoMessages
		{
			get { return _infoMessages; }
			set
			{
				_infoMessages = value;
				NotifyPropertyChanged("InfoMessages");
			}
		}

		public bool CheckDevices
		{
			get { return _checkDevices; }
			set
			{
				_checkDevices = value;
				NotifyPropertyChanged();
			}
		}

		public bool CheckTemplates
		{
			get { return _checkTemplates; }
			set
			{
				_checkTemplates = value;
				NotifyPropertyChanged();
			}
		}

		public bool CheckSettings
		{
			get { return _checkSettings; }
			set
			{
				_checkSettings = value;
				NotifyPropertyChanged();
			}
		}

		public bool CheckLanGateways
		{
			get { return _checkLanGateways; }
			set
			{
				_checkLanGateways = value;
				NotifyPropertyChanged();
			}
		}

		public ShellViewModel(IUnityContainer container, IEventAggregator eventAggregator)
		{
			_container = container;
			_eventAggregator = eventAggregator;
			InfoMessages = new ObservableCollection<TimedInfoMessage>();

			// Devices is the page ShellView navigates to on first render, so its toggle starts
			// checked.
			CheckDevices = true;
		}

		internal void InitProgressbar()
		{
			// The manager is shared with InitInfoMessages: whichever method runs first resolves it
			// and the other reuses it.
			_connectionManager = _connectionManager ?? _container.Resolve<IConnectionManager>();
			// Each call adds another set of handlers, so this runs once; ShellView calls it when
			// its content is rendered.
			_connectionManager.StartProgress += OnStartProgress;
			_connectionManager.StopProgress += OnStopProgress;

			_connectionManager.SendProgress += OnSendProgress;
			_connectionManager.ReceiveProgress += OnReceiveProgress;

			_connectionManager.FirmwareUpdateAvailable += OnFirmwareUpdateAvailable;
			// Firmware notices arrive both from the manager and from its LAN connection, and both
			// go to the same handler.
			_connectionManager.LanConnection.FirmwareUpdateAvailable += OnFirmwareUpdateAvailable;
		}

		internal void InitInfoMessages()
		{
			_connectionManager = _connectionManager ?? _container.Resolve<IConnectionManager>();
			_connectionManager.ConnectionStatus += OnConnectionStatus;
			_connectionManager.LanConnection.LanGatewayDiscoveryFailed += OnLanGatewayDiscoveryFailed;
			_connectionManager.LanConnection.ConnectionError += OnConnectionError;
		}

		private void OnConnectionError(object sender, ConnectionErrorEventArgs e)
		{
			Application.Current.Dispatcher.Invoke(() =>
			{
				CustomMessageBox.ShowOK(e.Message, "error", "ok", MessageBoxImage.Hand);
			});
		}

		private void OnLanGatewayDiscoveryFailed(object sender, DeviceDiscoveredEventArgs e)
		{
			Application.Current.Dispatcher.Invoke(() =>
			{
				string message = "connectionFailed";
				// A null argument falls back to the plain "connectionFailed" text. Otherwise the
				// box lists the gateway's name and address on separate lines.
				if (e != null)
				{
					StringBuilder sb = new StringBuilder();
					sb.Append(ResourceManagerService.GetLocalizedString("lanGatewayDiscovered")).Append(Environment.NewLine);
					sb.Append(ResourceManagerService.GetLocalizedString("name")).Append(": ").Append(e.DeviceName).Append(Environment.NewLine);
					sb.Append(ResourceManagerService.GetLocalizedString("ipAddress")).Append(": ").Append(e.Address).Append(Environment.NewLine);
					sb.Append(ResourceManagerService.GetLocalizedString("failedToReadData"));
					message = sb.ToString();
				}

				CustomMessageBox.ShowOK(message, "error", "ok", MessageBoxImage.Hand);
			});
		}

		private void OnReceiveProgress(object sender, ProgressEventArgs e)
		{
			// Computes the percentage of commands done, truncated. For 3 of 12, 100.0 / 12 * 3
			// gives 25, shown with the text "3/12".
			ProgressPercentage = (int)((100.0 / e.TotalWriteCommandCount) * e.WrittenCommandsCount);
			ProgressText = string.Format("{0}/{1}", e.WrittenCommandsCount, e.TotalWriteCommandCount);
		}

		private void OnSendProgress(object sender, ProgressEventArgs e)
		{
			// Uses the same calculation as OnReceiveProgress, for the sending direction.
			ProgressPercentage = (int)((100.0 / e.TotalWriteCommandCount) * e.WrittenCommandsCount);
			ProgressText = string.Format("{0}/{1}", e.WrittenCommandsCount, e.TotalWriteCommandCount);
		}

		private async void OnStopProgress(object sender, string e)
		{
			// e is a MainResource key. The bar stays at 100 percent for 700 ms before IsProcessing
			// hides it.
			ProgressMessage = ResourceManagerService.GetLocalizedString("MainResource", e);
			ProgressPercentage = 100;
			await Task.Delay(700);
			IsProcessing = false;
		}

		private void OnStartProgress(object sender, string e)
		{
			IsProcessing = true;
			// The bar is reset to zero so that each run starts empty, whatever the previous run
			// ended at.
			ProgressPercentage = 0;
			ProgressMessage = ResourceManagerService.GetLocalizedString("MainResource", e);
		}

		private void OnFirmwareUpdateAvailable(object sender, FirmwareUpdateAvailableEventArgs e)
		{
			string message = $"{e.DeviceName} - ";
			// The localized template gets the current version and the server version as its two
			// format arguments. This notice stays for 10000 instead of the default 4000.
			message += string.Format(ResourceManagerService.GetLocalizedString("MainResource", "firmwareUpdateAvailable"), e.CurrentVersion, e.ServerVersion);
			SetNotificationMessage(Core.Interfaces.Common.Level.Info, message, 10000);
		}

		private void OnConnectionStatus(object sender, Core.Interfaces.Utils.Connection.Events.ConnectionStatusEventArgs e)
		{
			// Only error-level statuses are shown; every other level is ignored.
			if (e.Level == Level.Error)
			{
				StringBuilder sb = new StringBuilder();
				bool isSendingError = false;

				if (!string.IsNullOrEmpty(e.DeviceName))
					sb.Append(e.DeviceName).Append(" - ");

				for (int i = 0; i < e.Messages.Length; i++)
				{
					// Only the first message is checked. On the first pass this runs before that
					// message is replaced by its translation, so the key still matches, and later
					// passes never reset the flag.
					if (e.Messages[0] != null && e.Messages[0].Equals("sendingError"))
						isSendingError = true;

					// Each message is treated as a MainResource key and overwritten in the event's
					// own array when a translation exists. A result that is empty or starts with
					// "[" leaves the original text in place.
					string tmp = ResourceManagerService.GetLocalizedString("MainResource", e.Messages[i]);

					if (!string.IsNullOrEmpty(tmp) && !tmp.StartsWith("["))
						e.Messages[i] = tmp;
				}

				sb.Append(string.Join(" ", e.Messages));

				// A sending error interrupts with a modal box, while other errors become a
				// notification that stays for 4000.
				if (isSendingError)
				{
					CustomMessageBox.ShowOK(sb.ToString(), "error", "ok", MessageBoxImage.Hand);
				}
				else
				{
					SetNotificationMessage(e.Level, sb.ToString(), 4000);
				}
			}
		}

		public void SetNotificationMessage(Core.Interfaces.Common.Level level, string message, int timeout = 4000)
		{
			// Recreates the list if InfoMessages has been set to null from outside.
			InfoMessages = InfoMessages ?? new ObservableCollection<TimedInfoMessage>();

			// Shall notifications be showed
			if (_container.Resolve<IApplicationContext>().Settings.ShowNotification)
			{
				// The message is added through the dispatcher so that callers on any thread can
				// post one. It receives the collection and the timeout.
				Application.Current.Dispatcher.Invoke(() =>
				{
					InfoMessages.Add(new TimedInfoMessage(level, message, InfoMessages, timeout).StartTimer());
				});
			}
		}

		private void OpenDevicesOverview(object obj)
		{
			if (HasBluetooth == false)
			{
				CustomMessageBox.ShowOK(ResourceManagerService.GetLocalizedString("MainResource", "invalidWinVersion"), "info", "ok");

				// Re-checks the toggle of the last non-device view, so the selection does not stay
				// on devices.
				switch (_lastView)
				{
					case LastView.Templates:
						CheckTemplates = true;
						break;
					case LastView.Settings:
						CheckSettings = true;
						break;
					case LastView.LanGateways:
						CheckLanGateways = true;
						break;
				}
			}
			else
			{
				// Uses the same three-step navigation that ShellView runs on first render.
				// _lastView is left unchanged here.
				_container.Resolve<RegionController>().NavigateToTimerOverview();
				_container.Resolve<RegionController>().NavigateToTimerList("Devices");
				_container.Resolve<RegionController>().NavigateToTimerProgram();
			}
		}

		private void OpenTemplatesOverview(object obj)
		{
			// Switching away is blocked while a connection is being made; setting CheckDevices
			// puts the selection back on devices.
			if (_container.Resolve<IConnectionManager>().IsConnecting == false)
			{
				_lastView = LastView.Templates;
				_container.Resolve<RegionController>().NavigateToTimerOverview();
				_container.Resolve<RegionController>().NavigateToTimerList("Templates");
				_container.Resolve<RegionController>().NavigateToTimerProgram();
			}
			else
			{
				CheckDevices = true;
			}
		}

		private void OpenApplicationSettings(object obj)
		{
			if (_container.Resolve<IConnectionManager>().IsConnecting == false)
			{
				_lastView = LastView.Settings;
				_container.Resolve<RegionController>().NavigateToSettings();
			}
			else
			{
				CheckDevices = true;
			}
		}

		private void OpenLanGatewaysOverview(object obj)
		{
			if (_container.Resolve<IConnectionManager>().IsConnecting == false)
			{
				_lastView = LastView.LanGateways;
				_container.Resolve<RegionController>().NavigateToTimerOverview();
				_container.Resolve<RegionController>().NavigateToLanGatewayList();
			}
			else
			{
				CheckDevices = true;
			}
		}

		/// <summary>
		/// Lists only the views that can serve as the fallback when devices are refused.
		/// </summary>
		private enum LastView
		{
			LanGateways,
			Templates,
			Settings
		}
	}
}
