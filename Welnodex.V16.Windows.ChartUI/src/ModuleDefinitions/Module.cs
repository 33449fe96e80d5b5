/*
 * Plugs the chart UI into Prism. Type registration is left empty. On initialization the module
 * resolves the region controller and adds one Chart entry to the shared ChartList for each IChart
 * the Unity container can resolve, named by that chart's ChartName.
 */
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Windows.ChartUI.Controller;
using Welnodex.V16.Windows.ChartUI.Helper;
using Prism.Ioc;
using Prism.Modularity;
using Unity;

namespace Welnodex.V16.Windows.ChartUI.ModuleDefinitions
{
    public class Module : IModule
    {
        #region Fields
        private readonly IUnityContainer _container;
        private RegionController _regionController;
        #endregion

        #region Ctor
        /// <summary>
        /// constructor for unity container
        /// </summary>
        /// <param name="container"></param>
        public Module(IUnityContainer container)
        {
            _container = container;
        }
        #endregion

        #region IModule Implementation
        public void OnInitialized(IContainerProvider containerProvider)
        {
            _regionController = _container.Resolve<RegionController>();
            InitializeChartList();
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Classes with views is automatically registered
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Initiallize all available Charts - the IChart Interface is resolved by unity
        /// </summary>
        private void InitializeChartList()
        {
            // Unity's ResolveAll returns only named registrations, so an IChart registered without
            // a name gets no entry. Entries are appended without a duplicate check, so running
            // this twice lists each chart twice.
            foreach (var chart in this._container.ResolveAll<IChart>())
            {
                ChartList.Instance.ListOfCharts.Add(
                    new Chart(chart.ChartName));
            }
        }
        #endregion
    }
}
