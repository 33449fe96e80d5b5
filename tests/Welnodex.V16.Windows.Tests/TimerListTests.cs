/*
 * Exercises the template list, the new-timer catalogue and the channel count dialog over the
 * services from StartTests.Start. The constructor gives a TimerListUI RegionController the region
 * manager _regions, which records every navigation in order. When that manager is sent to the
 * channel count URI in the popup region, it resolves TemplateChannelCountViewModel and hands it
 * the parameters. NewTemplate picks a type in the catalogue, which makes the new template the data
 * service's selected timer, and SavedTimer reads that timer's file back. The tests remove the
 * timers they create, and UserFiles restores the user's files on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Prism.Ioc;
using Prism.Regions;
using Unity;
using Welnodex.V16.Core.Base;
using Welnodex.V16.Core.Base.Helper;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.TimerListUI.Controller;
using Welnodex.V16.Windows.TimerListUI.ViewModels;
using Xunit;

namespace Welnodex.V16.Windows.Tests
{
    /// <summary>
    /// The template list, the new-timer catalogue and the channel count dialog over the services
    /// the core and file system modules start (StartTests). Where a view model's method also shows
    /// a message box or the open dialog (WPF types), the test makes the calls that method makes.
    /// </summary>
    public class TimerListTests : IDisposable
    {
        /// <summary>
        /// Initialized before the constructor body runs, so it records the user's files before
        /// StartTests.Start.
        /// </summary>
        private readonly UserFiles _userFiles = new UserFiles();
        private readonly IUnityContainer _container;
        private readonly IDataService _dataService;
        private readonly RegionManagerStandIn _regions;
        private readonly TimerListViewModel _templates;

        public TimerListTests()
        {
            // xUnit builds a new instance for each test, so every test gets a freshly started
            // container.
            _container = StartTests.Start();
            _dataService = _container.Resolve<IDataService>();

            // The region controller navigates the list and the channel count dialog.
            _regions = new RegionManagerStandIn(_container, new Dictionary<Uri, Type>
            {
                [ViewNames.TemplateChannelCountViewUri] = typeof(TemplateChannelCountViewModel)
            }, popupOnly: false);
            // The controller is created without running its constructor and is given _regions as
            // its RegionManager. It is then registered as an instance, so resolving
            // RegionController returns this object and its navigations land in
            // _regions.Navigations.
            _regions.RegisterController<RegionController>(_container);

            // The shell's "Templates" button shows the list with this parameter.
            _templates = _container.Resolve<TimerListViewModel>();
            // The list is navigated with TimerType "Templates" before any test runs, so
            // _templates.TimerList is the list the tests expect new templates to join or leave.
            _templates.OnNavigatedTo(new NavigationContext(null, ViewNames.TimerListViewUri, new NavigationParameters { { "TimerType", "Templates" } }));
        }

        public void Dispose()
        {
            _userFiles.Dispose();
        }

        /// <summary>
        /// Picks the timer type in the catalogue the "New" button opens; the new template is then
        /// the selected timer.
        /// </summary>
        private ITimer NewTemplate(OemTimerType type)
        {
            var catalogue = _container.Resolve<NewTimerTemplateViewModel>();
            var changed = new List<string>();
            // Property changes are recorded from before navigation, so the assertion below proves
            // that OnNavigatedTo raised TimerList, meaning the catalogue filled its list.
            catalogue.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            catalogue.OnNavigatedTo(new NavigationContext(null, ViewNames.NewTimerTemplateViewUri, null));
            Assert.Contains(nameof(catalogue.TimerList), changed);

            // The command takes an object array whose first element is the chosen template. Single
            // throws if the catalogue holds zero templates of the type, or more than one.
            catalogue.SelectedTimerCommand.Execute(new object[] { catalogue.TimerList.Single(x => x.TimerProperties.OemTimerType == type) });
            Assert.True(_dataService.SelectedTimer.IsTimerTemplate);
            return _dataService.SelectedTimer;
        }

        private static ITimer SavedTimer(Guid timerId)
        {
            // Parses the timer from its file, so the callers check what was written to disk.
            return new Timer().FromXml(ApplicationContext.Instance.FileSystem.LoadFile(DataHelper.GetTimerPathById(timerId)));
        }

        [Fact]
        public void NewChannelTimerFromTemplateTakesTheChosenChannelCount()
        {
            ITimer timer = NewTemplate(OemTimerType.S25);
            try
            {
                // For S25 exactly two navigations are expected, in this order: first the channel
                // count dialog in the popup region, then the timer list in its own region.
                Assert.Equal(new[] { ("PopupRegion", ViewNames.TemplateChannelCountViewUri), ("TimerListRegion", ViewNames.TimerListViewUri) }, _regions.Navigations);
                var dialog = Assert.IsType<TemplateChannelCountViewModel>(_regions.ViewModel);
                // The channel count is passed as the string "6", the first element of the
                // command's array.
                dialog.SelectedChannelCountCommand.Execute(new object[] { "6", null });

                Assert.Contains(timer, _templates.TimerList);
                // Both the property and the channel list must reach 6.
                Assert.Equal((6, 6), (timer.TimerProperties.ChannelCount, timer.TimerSettings.Channels.Count));
                // two extensions of two channels each after the timer's own two
                Assert.Equal(2, SavedTimer(timer.TimerID).TimerSettings.Extensions.Count);
            }
            finally
            {
                // The template is deleted in finally, so a failed assertion does not leave its
                // file behind.
                _dataService.DeleteTimer(timer.TimerID);
            }
        }

        [Fact]
        public void NewTimerWithFixedChannelsIsListedWithoutChannelCountDialog()
        {
            ITimer timer = NewTemplate(OemTimerType.B25);
            try
            {
                // B25 gets only the list navigation and no popup, so no channel count dialog is
                // built.
                Assert.Equal(new[] { ("TimerListRegion", ViewNames.TimerListViewUri) }, _regions.Navigations);
                Assert.Contains(timer, _templates.TimerList);
                // The saved file keeps the template's own two channels.
                Assert.Equal(2, SavedTimer(timer.TimerID).TimerProperties.ChannelCount);
            }
            finally
            {
                _dataService.DeleteTimer(timer.TimerID);
            }
        }

        [Fact]
        public void CancellingTheChannelCountDeletesTheNewTemplate()
        {
            // There is no try/finally here, because the cancel below is expected to delete the
            // template and its file.
            ITimer timer = NewTemplate(OemTimerType.S25);
            Assert.Contains(timer, _templates.TimerList);

            ((TemplateChannelCountViewModel) _regions.ViewModel).CancelCommand.Execute(null);

            Assert.DoesNotContain(timer, _templates.TimerList);
            Assert.Null(_dataService.SelectedTimer);
            // The file check confirms that the cancel deleted the timer on disk as well as in the
            // list.
            Assert.False(File.Exists(DataHelper.GetTimerPathById(timer.TimerID)));
        }

        /// <summary>
        /// What OpenTemplateCommand does with the file the open dialog returns.
        /// </summary>
        [Fact]
        public void ImportedTemplateFileJoinsTheTemplates()
        {
            // A template is created only to be exported. Its file is copied out and the template
            // is deleted before the import.
            ITimer exported = NewTemplate(OemTimerType.B25);
            string path = Path.Combine(Path.GetTempPath(), $"{exported.TimerID}.tsml");
            // The copy must come before DeleteTimer, because that call removes the source file.
            File.Copy(DataHelper.GetTimerPathById(exported.TimerID), path, true);
            _dataService.DeleteTimer(exported.TimerID);
            // The baseline is taken after the deletion. A successful import then adds one entry
            // and a refused file adds none, so the list should end at count + 1.
            int count = _templates.TimerList.Count;
            ITimer imported = null;
            try
            {
                // LoadFile reads the .tsml file's content, and ImportTemplate returns the timer it
                // created from it.
                imported = _dataService.ImportTemplate(_container.Resolve<IFileService>().LoadFile(path));

                Assert.Contains(imported, _templates.TimerList);
                Assert.Same(imported, _dataService.SelectedTimer);
                // The import gives the timer a new ID, even though the file came from the exported
                // timer.
                Assert.NotEqual(exported.TimerID, imported.TimerID);
                Assert.Equal((exported.Name, OemTimerType.B25), (imported.Name, imported.TimerProperties.OemTimerType));
                Assert.Equal(exported.Name, SavedTimer(imported.TimerID).Name);

                // a file that holds no timer is refused and adds nothing
                File.WriteAllText(path, "<LanGateway></LanGateway>");
                // ImportTemplate returns null for content that holds no timer.
                Assert.Null(_dataService.ImportTemplate(_container.Resolve<IFileService>().LoadFile(path)));
                Assert.Equal(count + 1, _templates.TimerList.Count);
            }
            finally
            {
                File.Delete(path);
                // imported is still null if ImportTemplate threw, and then there is nothing to
                // delete.
                if (imported != null)
                    _dataService.DeleteTimer(imported.TimerID);
            }
        }
    }
}
