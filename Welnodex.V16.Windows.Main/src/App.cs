/*
 * Starts the WPF application on Prism with Unity. OnStartup logs the start, loads the localization
 * assembly and registers its resources, then hands over to Prism, which builds the module catalog
 * from configuration and creates the shell. CreateShell shows the splash screen before it resolves
 * ShellView, and ShellView closes the splash once loading completes. A startup failure shows a
 * generic error box and shuts down, and two global handlers then catch later unhandled exceptions.
 */
using System;
using System.Windows;

using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using Welnodex.V16.Windows.Main.Services;
using Welnodex.V16.Windows.Main.Views;
using Welnodex.V16.Windows.MessageService.Messaging;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Welnodex.V16.Windows.Splashscreen;

using Prism.Ioc;
using Prism.Modularity;
using Prism.Unity;

using Unity;

namespace Welnodex.V16.Windows.Main
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : PrismApplication
	{
		protected override void RegisterTypes(IContainerRegistry containerRegistry)
		{
		}

		/// <summary>
		/// Prism calls this during base.OnStartup, so the splash is already visible while the
		/// container builds ShellView and its view model.
		/// </summary>
		protected override Window CreateShell()
		{
			Splasher.Splash = new SplashScreen();
			Splasher.ShowSplash();

			return Container.Resolve<ShellView>();
		}

		protected override IModuleCatalog CreateModuleCatalog()
		{
			return new ConfigurationModuleCatalog();
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			// "MainResource" must be registered before any view asks ResourceManagerService for a
			// localized string, so the shell and the modules are started after it.
			MessageListener.Instance.ReceiveMessage("Beginn Initialization");

			// All three catch blocks react the same way. A missing Localization.dll surfaces here
			// as a FileNotFoundException from Assembly.LoadFile, and a module that cannot be
			// loaded surfaces as a ModuleTypeLoadingException.
			try
			{
				RegisterLocalization();
				base.OnStartup(e);
			}
			catch (System.IO.FileNotFoundException)
			{
				CustomMessageBox.Show("errorConectSupport", "error");
				Shutdown();
			}
			catch (ModuleTypeLoadingException)
			{
				CustomMessageBox.Show("errorConectSupport", "error");
				Shutdown();
			}
			catch (Exception)
			{
				CustomMessageBox.Show("errorConectSupport", "error");
				Shutdown();
			}

			// These handlers are attached after the try block, so they are in place for the rest
			// of the run.
			AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
			Current.DispatcherUnhandledException += OnDispatcherUnhandledException;
		}

		void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// A process-level exception cannot be marked handled, so this handler only reports it.
			// The box comes before logging so that a failing logger cannot suppress it.
			CustomMessageBox.Show((e.ExceptionObject as Exception).Message, "error", MessageBoxButton.OK, MessageBoxImage.Hand);

			try
			{
				Logger.Write(Level.Error, $"App->OnUnhandledException: {e.ExceptionObject.ToString()}");
			}
			catch
			{
				// Ignore, logging isn't all important
			}
		}

		void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
			CustomMessageBox.Show(e.Exception.Message, "error", MessageBoxButton.OK, MessageBoxImage.Hand);
			// Marking the exception handled keeps the application running after the box is closed,
			// instead of letting it terminate.
			e.Handled = true;

			try
			{
				Logger.Write(Level.Error, $"App->OnDispatcherUnhandledException: {e.Exception.ToString()}");
			}
			catch
			{
				// Ignore, logging isn't all important
			}
		}

		private static void RegisterLocalization()
		{
			// LoadFile needs an absolute path, hence the base directory prefix. BaseDirectory
			// already ends with a separator, so none is inserted.
			System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFile($@"{AppDomain.CurrentDomain.BaseDirectory}Localization.dll");
			ResourceManagerService.RegisterManager("MainResource", new System.Resources.ResourceManager("Welnodex.V16.Core.Localization.Resource", assembly), true);
		}
	}
}
