/*
 * A Prism module that runs the application's startup once the container is ready: it sets up
 * logging, initializes the file and data services, imports a template file named on the command
 * line, applies the UI language, initializes the AWS connection and finally publishes
 * LoadingCompleteEvent. Before each stage it sends a status text to the splash screen's
 * MessageListener. The stages run in a fixed order because later ones resolve services that
 * earlier ones initialize.
 */
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using Welnodex.V16.Windows.FileSystemHandler.Handler;
using Welnodex.V16.Windows.FileSystemHandler.Services;
using Welnodex.V16.Windows.MessageService.Messaging;
using Welnodex.V16.Windows.PresentationUtility.Events;
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Welnodex.V16.Windows.Splashscreen;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Unity;

namespace Welnodex.V16.Windows.FileSystemHandler.ModuleDefinitions
{
    public class Module : IModule
    {
        private readonly IUnityContainer _container;
        private readonly IEventAggregator _eventAggregator;
        private readonly Handler.FileSystemHandler _fileHelper;
        private static OEMVersion _oemVersion;
        /// <summary>
        /// The FileSystemHandler is resolved here in the constructor, and this same instance is
        /// handed to the file service during OnInitialized.
        /// </summary>
        public Module(IUnityContainer container, IEventAggregator eventAggregator)
        {
            _container = container;
            _eventAggregator = eventAggregator;
            _fileHelper = _container.Resolve<Handler.FileSystemHandler>();
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
            MessageListener.Instance.ReceiveMessage("Init Logger");
            InitLogger();
            Messenger.Log(MessageType.Info, "Logging initialized");
            MessageListener.Instance.ReceiveMessage("Init FileSystemHandler");
            _container.Resolve<IFileService>().Initialize(_oemVersion, _fileHelper, true);
            _container.RegisterType<IFileSystemService, FileSystemService>();
            MessageListener.Instance.ReceiveMessage("Init DataService");
            _container.Resolve<IDataService>().Initialize();
            MessageListener.Instance.ReceiveMessage("Load Templates");
            ImportTemplateFile();
            SetLanguage(_container.Resolve<IApplicationContext>().Settings);
            _container.Resolve<IConnectionManager>().AwsConnection.Initialize();
            _eventAggregator.GetEvent<LoadingCompleteEvent>().Publish("Loading complete");
        }

        /// <summary>
        /// Only on the first run is the stored language replaced by the OS culture, and the flag is
        /// then cleared so later runs keep the saved choice; the locale is applied on every run.
        /// </summary>
        private void SetLanguage(IApplicationSettings appSettings)
        {
            if (appSettings.FirstRun)
            {
                appSettings.Language = LanguageHelper.GetCultureInfoFromOS();
                appSettings.FirstRun = false;
            }
            ResourceManagerService.ChangeLocale(appSettings.Language);
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }

        /// <summary>
        /// Loads template file with timers from command line parameter when application
        /// gets started via desktop icon
        /// </summary>
        private void ImportTemplateFile()
        {
            // An empty string means no template argument was passed, so nothing is imported.
            var templPath = TemplatePath();
            if (!string.IsNullOrEmpty(templPath))
            {
                Logger.Write(Level.Info, "Module->ImportTemplateFile: Importing file " + templPath);
                // This builds a fresh handler instead of using _fileHelper. LoadFile publishes an
                // error and returns null when the read fails, and that null is still passed on to
                // ImportTemplate.
                var fsHandler = new Handler.FileSystemHandler();
                string fileContent = fsHandler.LoadFile(templPath);
                var dataService = _container.Resolve<IDataService>();
                if (dataService.ImportTemplate(fileContent) == null)
                {
                    Logger.Write(Level.Error, "Module->ImportTemplateFile: Importing file failed: " + templPath);
                }
            }
        }

        /// <summary>
        /// Every argument is scanned, including the executable path at index 0, and the last match
        /// wins. For example, with args ["app.exe", "open=C:\t.tsml"] the result is "C:\t.tsml".
        /// </summary>
        private string TemplatePath()
        {
            string[] args = System.Environment.GetCommandLineArgs();
            string path = string.Empty;
            foreach (string commandItem in args)
            {
                if (commandItem.Contains(".tsml") || commandItem.Contains(".xml"))
                {
                    // Substring(5) drops the five-character "open=" prefix.
                    path = commandItem.StartsWith("open=") ? commandItem.Substring(5) : commandItem;
                }
            }
            return path;
        }

        /// <summary>
        /// Installs a logger that writes at Info level and receives the event aggregator.
        /// </summary>
        private void InitLogger()
        {
            Logger.InitLogger(new MessageService.Logging.Logger(Level.Info, _eventAggregator));
        }
    }
}
