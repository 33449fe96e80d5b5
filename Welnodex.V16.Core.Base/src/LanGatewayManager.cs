/*
 * Keeps the process-wide list of LAN gateways in memory and stores each gateway in its own XML
 * file, whose path DataHelper derives from the gateway id. GetLanGateways reads every file into a
 * new collection and gives that same collection to DataManager. The add and remove methods change
 * only the in-memory list, while SaveLanGateway and DeleteLanGateway work on the files. An added
 * gateway therefore needs a SaveLanGateway call to survive the next reload.
 */
namespace Welnodex.V16.Core.Base
{
    using Welnodex.V16.Core.Base.Helper;

    using Interfaces.Common;
    using Interfaces.Devices;
    using Interfaces.Utils.Logging;

    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// Singleton holding the in-memory gateway list. LanGateways stays null until GetLanGateways
    /// runs, so removing before a load dereferences null; adding loads the list first.
    /// </summary>
    public class LanGatewayManager
    {
        /// <summary>
        /// Each GetLanGateways call replaces this collection, so code holding an earlier one stops
        /// seeing changes.
        /// </summary>
        public ObservableCollection<ILanGateway> LanGateways { get; set; }
        public static LanGatewayManager Instance { get; } = new LanGatewayManager();




        /// <summary>
        /// Saves the lan gateway.
        /// </summary>
        /// <param name="lanGateway">The lan gateway.</param>
        public bool SaveLanGateway(ILanGateway lanGateway)
        {
            var result = false;
            // A null name or the name "TimerUpdate" skips the write but still reports success;
            // otherwise the result is whatever SaveFile returns.
            if (lanGateway.Name != null && !lanGateway.Name.Equals("TimerUpdate"))
            {
                var lanGatewayXml = lanGateway.ToXml();
                result = ApplicationContext.Instance.FileSystem.SaveFile(DataHelper.GetLanGatewayPathById(lanGateway.LanGatewayId), lanGatewayXml);
            }
            else
            {
                result = true;
            }

            return result;
        }


        public bool AddLanGateway(ILanGateway lanGateway)
        {
            // Loading here lets the duplicate check below see the gateways already saved on disk.
            if (LanGateways == null)
            {
                GetLanGateways();
            }
            // Gateway ids are unique: a gateway whose id is already listed is rejected with false
            // and the list stays unchanged.
            if (!LanGateways.Any(x => x.LanGatewayId.Equals(lanGateway.LanGatewayId)))
            {
                LanGateways.Add(lanGateway);
                return true;
            }
            else
            {
                return false;
            }
        }




        /// <summary>
        /// Deletes the lan gateway.
        /// </summary>
        /// <param name="lanGatewayId">The lan gateway identifier.</param>
        public bool DeleteLanGateway(Guid lanGatewayId)
        {
            try
            {
                // An unknown id leaves the list unchanged, and the file delete is still attempted.
                RemoveLanGatewayFromList(lanGatewayId);

                ApplicationContext.Instance.FileSystem.DeleteFile(DataHelper.GetLanGatewayPathById(lanGatewayId));
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, "Error deleting lan gateway " + ex);
                return false;
            }

            return true;
        }




        /// <summary>
        /// Removes the lan gateway from list.
        /// </summary>
        /// <param name="lanGatewayId">The lan gateway identifier.</param>
        private void RemoveLanGatewayFromList(Guid lanGatewayId)
        {
            ILanGateway lanGateway = null;
            // The match is removed only after the loop ends, because removing from an
            // ObservableCollection while enumerating it throws InvalidOperationException.
            foreach (var lg in LanGateways)
            {
                if (lg.LanGatewayId.Equals(lanGatewayId))
                {
                    lanGateway = lg;
                    break;
                }
            }

            if (lanGateway != null)
            {               
                Logger.Write(Level.Dev, string.Format("{0}->{1}: {2}", "LanGatewayManager", "RemoveLanGatewayFromList", lanGatewayId));
                LanGateways.Remove(lanGateway);
            }
        }




        public ObservableCollection<ILanGateway> GetLanGateways()
        {
            var paths = ApplicationContext.Instance.FileSystem.GetPathsOfLanGatewayFiles().Where(x => !x.EndsWith(".placeholder")).ToList();
            var lanGateways = new ObservableCollection<ILanGateway>();
            foreach (var path in paths)
            {
                Logger.Write(Level.Dev, "LanGatewayManager->GetLanGateways: File - " + path);
                ILanGateway lanGateway = new LanGateway();
                var lanGatewayXml = ApplicationContext.Instance.FileSystem.LoadFile(path);
                // A file that reads as null is retried up to eight more times at 500 ms intervals.
                // One unreadable file can block the calling thread for about four seconds, and it
                // is then skipped without a log entry.
                for (var i = 0; lanGatewayXml == null && i < 8; i++)
                {
                    Task.Delay(500).Wait();
                    lanGatewayXml = ApplicationContext.Instance.FileSystem.LoadFile(path);
                }

                if (lanGatewayXml != null)
                {
                    lanGateway.FromXml(lanGatewayXml);
                    Logger.Write(Level.Dev, "LanGatewayManager->GetLanGateways: LanGateway - " + lanGateway.Name);
                    lanGateways.Add(lanGateway);
                }
            }

            // The manager and DataManager now share this one collection, so later adds and removes
            // show up in both.
            LanGateways = lanGateways;
            DataManager.Instance.LanGatewayList = LanGateways;

            return LanGateways;
        }



        /// <summary>
        /// Gets the lan gateway by identifier.
        /// </summary>
        /// <param name="lanGatewayId">The lan gateway identifier.</param>
        public ILanGateway GetLanGatewayById(Guid lanGatewayId)
        {
            if (lanGatewayId.Equals(Guid.Empty))
            {
                return null;
            }

            ILanGateway result = null;
            // Unlike AddLanGateway, this lookup does not load the list, so it returns null before
            // the first GetLanGateways call.
            if (LanGateways != null)
            {
                foreach (var lanGateway in LanGateways)
                {
                    if (lanGateway.LanGatewayId.Equals(lanGatewayId))
                    {
                        result = lanGateway;
                        break;
                    }
                }
            }

            return result;
        }

        public ILanGateway GetLanGatewayByTimerId(Guid timerId)
        {
            if (timerId.Equals(Guid.Empty) || LanGateways == null)
            {
                return null;
            }

            // Returns the first gateway whose settings list a connected timer with this id, or
            // null if none does.
            return LanGateways.FirstOrDefault(x => x.LanGatewaySettings.ConnectedTimers.Any(y => y.TimerID.Equals(timerId)));
        }


    }
}
