using System;
using System.IO;
using System.Linq;
using SkiaSharp;
using Unity;
using Unity.Resolution;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Windows.ChartUI.ViewModels;
using Xunit;

namespace Welnodex.V16.Windows.Tests
{
    /// <summary>
    /// The chart tab's view model over the real data service and the charts the core services
    /// module registers (StartTests); only the PNG it renders is read, not the WPF bitmap.
    /// </summary>
    public class ChartViewModelTests
    {
        [Fact]
        public void EachRegisteredChartRendersTheSelectedTimerAsPngOfTheChartSize()
        {
            using var userFiles = new UserFiles();
            var unityContainer = StartTests.Start();
            var dataService = unityContainer.Resolve<IDataService>();

            Guid timerId = dataService.CreateTimerTemplate(dataService.TemplateTimer.First(x => x.TimerProperties.OemTimerType == OemTimerType.B25));
            dataService.SetSelectedTimer(timerId);
            try
            {
                // the chart names as the chart module lists them
                string[] chartNames = unityContainer.ResolveAll<IChart>().Select(x => x.ChartName).ToArray();
                Assert.Equal(new[] { "ChannelChart", "WeekdayChart", "YearChart" }, chartNames.OrderBy(x => x));
                foreach (string chartName in chartNames)
                {
                    // built as the chart view is: the chart's name goes to the "chartName" parameter
                    var viewModel = unityContainer.Resolve<ChartViewModel>(new ParameterOverride("chartName", chartName));
                    Assert.Equal(chartName, viewModel.ViewName);

                    // before layout the size is zero and nothing is drawn
                    Assert.Null(viewModel.GeneratePng());

                    viewModel.ChartWidth = 640;
                    viewModel.ChartHeight = 320;
                    // a leap day, which only a leap year holds
                    viewModel.Day = viewModel.Week = new DateTime(2028, 2, 29);
                    using (Stream png = viewModel.GeneratePng())
                    using (SKBitmap bitmap = SKBitmap.Decode(png))
                    {
                        Assert.NotNull(bitmap);
                        Assert.Equal((640, 320), (bitmap.Width, bitmap.Height));
                        Assert.Contains(bitmap.Pixels, p => p.Alpha != 0);
                    }
                }
            }
            finally
            {
                dataService.DeleteTimer(timerId);
            }
        }
    }
}
