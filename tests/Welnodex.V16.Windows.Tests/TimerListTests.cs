using System;
using System.Linq;
using Prism.Events;
using Prism.Ioc;
using Unity;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Windows.TimerListUI.ViewModels;
using Xunit;
using Xunit.Abstractions;

namespace Welnodex.V16.Windows.Tests
{
    public class TimerListTests
    {
        private readonly ITestOutputHelper _out;
        public TimerListTests(ITestOutputHelper o) { _out = o; }

        [Fact]
        public void Probe()
        {
            StartTests.InstallDataFiles();
            var uc = new UnityContainer();
            var container = new UnityContainerExtension(uc);
            uc.RegisterInstance<IEventAggregator>(new EventAggregator());
            StartTests.RunModule<Core.ServiceModule.ModuleDefinitions.Module>(container);
            StartTests.RunModule<FileSystemHandler.ModuleDefinitions.Module>(container);
            var ds = uc.Resolve<IDataService>();
            var vm = uc.Resolve<TimerListViewModel>();
            try { vm.DeleteTimerCommand.Execute(ds.Templates.FirstOrDefault()); } catch (Exception e) { _out.WriteLine("delete: " + e.GetType() + " " + e.Message); }
            var cc = uc.Resolve<TemplateChannelCountViewModel>();
            try { cc.SelectedChannelCountCommand.Execute(new object[] { "4", null }); } catch (Exception e) { _out.WriteLine("count: " + e.GetType() + " " + e.Message); }
        }
    }
}
