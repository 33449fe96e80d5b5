using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Unity;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Windows.FileSystemHandler.Services;
using Welnodex.V16.Windows.PresentationUtility.Events;
using Xunit;

namespace Welnodex.V16.Windows.Tests
{
    using CoreServiceModule = Core.ServiceModule.ModuleDefinitions.Module;
    using FileSystemModule = FileSystemHandler.ModuleDefinitions.Module;
    using FileSystemHandler = FileSystemHandler.Handler.FileSystemHandler;

    /// <summary>
    /// The program's start: the core services module and the file system module as
    /// PrismApplication runs them, over the data files an installer puts in place.
    /// </summary>
    public class StartTests
    {
        /// <summary>
        /// FileSystemHandler reads the shipped data files from the all-users data folder (on Windows
        /// %ProgramData%\Welnodex\V16, which the build of Windows.Main fills); here the test puts
        /// them there.
        /// </summary>
        internal static string InstallDataFiles([CallerFilePath] string sourceFile = "")
        {
            string data = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(sourceFile), "..", "..", "Welnodex.V16.Core.Base", "Data"));
            string target = new FileSystemHandler().ApplicationFilesPath;
            foreach (string file in Directory.GetFiles(data, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(target, Path.GetRelativePath(data, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to, true);
            }
            return data;
        }

        /// <summary>
        /// Builds a module through the container and runs it, as the Prism module loader does.
        /// </summary>
        internal static void RunModule<TModule>(IContainerExtension container) where TModule : IModule
        {
            IModule module = container.Instance.Resolve<TModule>();
            module.RegisterTypes(container);
            module.OnInitialized(container);
        }

        /// <summary>
        /// The program's start over the data files, put in place first: code page 1252 of the
        /// device names, then the core services and file system modules.
        /// </summary>
        internal static IUnityContainer Start()
        {
            InstallDataFiles();
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var unityContainer = new UnityContainer();
            var container = new UnityContainerExtension(unityContainer);
            unityContainer.RegisterInstance<IEventAggregator>(new EventAggregator());
            RunModule<CoreServiceModule>(container);
            RunModule<FileSystemModule>(container);
            return unityContainer;
        }

        [Fact]
        public void CoreAndFileSystemModulesStartTheServicesAndLoadTheTemplates()
        {
            using var userFiles = new UserFiles();
            string data = InstallDataFiles();
            var unityContainer = new UnityContainer();
            var container = new UnityContainerExtension(unityContainer);
            var eventAggregator = new EventAggregator();
            unityContainer.RegisterInstance<IEventAggregator>(eventAggregator);
            string loadingComplete = null;
            eventAggregator.GetEvent<LoadingCompleteEvent>().Subscribe(m => loadingComplete = m);

            RunModule<CoreServiceModule>(container);
            RunModule<FileSystemModule>(container);

            Assert.Equal("Loading complete", loadingComplete);
            Assert.IsType<FileSystemService>(container.Resolve<IFileSystemService>());
            Assert.IsAssignableFrom<FileSystemHandler>(container.Resolve<IApplicationContext>().FileSystem);
            Assert.Same(container.Resolve<IDataService>(), container.Resolve<IDataService>());
            Assert.NotNull(container.Resolve<IConnectionManager>().BluetoothConnection);
            Assert.NotNull(container.Resolve<IApplicationContext>().Settings);
            // one timer type per line of the shipped TimerTypes.csv, in the file's order
            string[] names = File.ReadAllLines(Path.Combine(data, "TimerTypes.csv")).Skip(1)
                .Where(l => l.Trim() != "").Select(l => l.Split(';')[0]).ToArray();
            Assert.Equal(names, container.Resolve<IDataService>().TemplateTimer.Select(t => t.Name).ToArray());
            Assert.All(container.Resolve<IDataService>().TemplateTimer, x => Assert.True(x.IsTimerTemplate && x.TimerSettings.Channels.Count == x.TimerProperties.ChannelCount));
        }

        [Fact]
        public void FileSystemHandlerSavesLoadsAndListsTimerFiles()
        {
            using var userFiles = new UserFiles();
            var fileSystem = new FileSystemHandler();
            // ".placeholder" files are listed but not loaded as timers, so other tests never read it
            string path = Path.Combine(fileSystem.TimerFolderPath, "StartTests.placeholder");
            try
            {
                Assert.True(fileSystem.SaveFile(path, "<timer/>"));
                Assert.Equal("<timer/>", fileSystem.LoadFile(path));
                Assert.Contains(path, fileSystem.GetPathsOfTimerFiles());
            }
            finally
            {
                fileSystem.DeleteFile(path);
            }
            Assert.DoesNotContain(path, fileSystem.GetPathsOfTimerFiles());
        }
    }
}
