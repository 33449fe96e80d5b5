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
System.IO.File.AppendAllText("/tmp/I_exp/log","start\n");            var ds = uc.Resolve<IDataService>();
            System.IO.File.AppendAllText("/tmp/I_exp/log","before vm\n");var vm = uc.Resolve<TimerListViewModel>();
            System.IO.File.AppendAllText("/tmp/I_exp/log","before delete\n"); try { vm.DeleteTimerCommand.Execute(ds.Templates.FirstOrDefault()); } catch (Exception e) { System.IO.File.AppendAllText("/tmp/I_exp/log", "delete: " + e.GetType() + " " + e.Message+"\n"); }
            System.IO.File.AppendAllText("/tmp/I_exp/log","after delete\n");var cc = uc.Resolve<TemplateChannelCountViewModel>();
            try { cc.SelectedChannelCountCommand.Execute(new object[] { "4", null }); } catch (Exception e) { System.IO.File.AppendAllText("/tmp/I_exp/log", "count: " + e.GetType() + " " + e.Message+"\n"); }
System.IO.File.AppendAllText("/tmp/I_exp/log","end\n");        }
    }
}
