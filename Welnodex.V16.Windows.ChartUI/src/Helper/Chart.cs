/*
 * Keeps named chart entries in one lazily created, process-wide observable list. Module fills it
 * at start-up and ChartViewModel binds to it, so views see entries as they are added.
 */
using System.Collections.ObjectModel;

namespace Welnodex.V16.Windows.ChartUI.Helper
{
    public class Chart
    {
        public Chart(string name)
        {
            Name = name;
        }
        public string Name { set; get; }
    }

    public class ChartList
    {
        private static ChartList _instance;

        public static ChartList Instance
        {
            get { return _instance ?? (_instance = new ChartList()); }
        }

        private ObservableCollection<Chart> _chartList = new ObservableCollection<Chart>();

        public ObservableCollection<Chart> ListOfCharts
        {
            get { return _chartList; }
            // Replacing the collection raises no change notification, so existing bindings keep
            // the old instance.
            set { _chartList = value; }
        }

        private ChartList()
        { }
    }
}
