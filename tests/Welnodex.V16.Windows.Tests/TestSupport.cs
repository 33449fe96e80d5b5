using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Prism.Regions;
using Unity;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Xunit;

namespace Welnodex.V16.Windows.Tests
{
    /// <summary>
    /// Takes the place of the regions (WPF controls): keeps the navigations; one into the popup
    /// region builds the target view's view model (where one is given) and hands it the
    /// parameters, as the region does through the view.
    /// </summary>
    internal class RegionManagerStandIn : IRegionManager
    {
        private readonly IUnityContainer _container;
        private readonly Dictionary<Uri, Type> _viewModels;
        private readonly bool _popupOnly;

        public RegionManagerStandIn(IUnityContainer container = null, Dictionary<Uri, Type> viewModels = null, bool popupOnly = true)
        {
            _container = container;
            _viewModels = viewModels;
            _popupOnly = popupOnly;
        }

        public List<(string Region, Uri Source)> Navigations { get; } = new List<(string, Uri)>();

        public Uri Source { get; private set; }

        public NavigationParameters Parameters { get; private set; }

        public object ViewModel { get; private set; }

        public IRegionCollection Regions => null;

        public void AddToRegion(string regionName, object view)
        {
        }

        public void RequestNavigate(string regionName, Uri source)
        {
            RequestNavigate(regionName, source, null);
        }

        public void RequestNavigate(string regionName, Uri source, NavigationParameters navigationParameters)
        {
            Navigations.Add((regionName, source));
            if (_popupOnly)
            {
                Assert.Equal("PopupRegion", regionName);
            }
            if (regionName == "PopupRegion")
            {
                Source = source;
                Parameters = navigationParameters;
                if (_viewModels != null)
                {
                    Assert.Contains(source, _viewModels.Keys);
                    ViewModel = _container.Resolve(_viewModels[source]);
                    ((INavigationAware) ViewModel).OnNavigatedTo(new NavigationContext(null, source, navigationParameters));
                }
            }
        }

        /// <summary>
        /// A region controller's constructor registers the (WPF) views, so it is taken without
        /// them and navigates here.
        /// </summary>
        public void RegisterController<T>(IUnityContainer container) where T : RegionControllerBase
        {
            var controller = (T) RuntimeHelpers.GetUninitializedObject(typeof(T));
            controller.RegionManager = this;
            container.RegisterInstance(controller);
        }
    }

    /// <summary>
    /// The user's files as a test found them. FileSystemHandler keeps Settings.csv, the timers,
    /// gateways, groups and the log under the user's application data (%AppData%\Welnodex\V16, here
    /// ~/.config/Welnodex/V16) and never overwrites a user copy, so Dispose writes back what the
    /// test changed and deletes the files and folders it added.
    /// </summary>
    internal sealed class UserFiles : IDisposable
    {
        private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Welnodex");
        private readonly string[] _folders = Folders();
        private readonly Dictionary<string, byte[]> _files = Files().ToDictionary(x => x, File.ReadAllBytes);

        public void Dispose()
        {
            foreach (string file in Files().Except(_files.Keys))
            {
                File.Delete(file);
            }
            foreach (string folder in Folders().Except(_folders).OrderByDescending(x => x.Length))
            {
                Directory.Delete(folder);
            }
            foreach (var file in _files.Where(x => !File.Exists(x.Key) || !File.ReadAllBytes(x.Key).SequenceEqual(x.Value)))
            {
                File.WriteAllBytes(file.Key, file.Value);
            }
        }

        private static string[] Folders()
        {
            return Directory.Exists(Root) ? Directory.GetDirectories(Root, "*", SearchOption.AllDirectories).Append(Root).ToArray() : new string[0];
        }

        private static string[] Files()
        {
            return Directory.Exists(Root) ? Directory.GetFiles(Root, "*", SearchOption.AllDirectories) : new string[0];
        }
    }

    internal static class TestSupport
    {
        /// <summary>
        /// Waits until the value is there. The lists it looks into are filled from the connections'
        /// threads, so a look that meets a change in progress is simply tried again.
        /// </summary>
        internal static async Task<T> Within<T>(Func<T> found, int milliseconds = 30000) where T : class
        {
            T value = null;
            for (int waited = 0; waited < milliseconds && (value = Read(found)) == null; waited += 50)
            {
                await Task.Delay(50);
            }
            return Assert.IsAssignableFrom<T>(value);
        }

        private static T Read<T>(Func<T> found) where T : class
        {
            try
            {
                return found();
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }
}
