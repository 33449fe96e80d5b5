/*
 * Keeps timers in the shared list owned by DataManager and persists each one as an XML file whose
 * path DataHelper derives from its TimerID. GetTimerList rebuilds timers from the stored files
 * into a new collection without touching TimerList. AddTimer, DeleteTimer and GetTimerById work on
 * the shared list, and GetTimerById also searches the timers attached to each LAN gateway.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using Welnodex.V16.Core.Base.Helper;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using System.Runtime.InteropServices;
using Xamarin.Forms;

namespace Welnodex.V16.Core.Base
{    
    public class TimerManager
    {        
        #region Singleton
        public static TimerManager Instance { get; } = new TimerManager();

        public TimerManager()
        {}
        #endregion

        public ObservableCollection<ITimer> TimerList
        {
            get { return DataManager.Instance.TimerList; }
        }
        
        /// <summary>
        /// A null name or the bootloader name "TimerUpdate" is reported as success without writing
        /// anything. Otherwise the result is whatever the file system's SaveFile returns.
        /// </summary>
        public bool SaveTimer(ITimer timer)
        {
            if (timer.Name == null || timer.Name.Equals("TimerUpdate"))
            {
                return true;
            }

            XMLParser xmlParser = new XMLParser();
            string timerContent = xmlParser.TimerToXmlString( timer );

            return ApplicationContext.Instance.FileSystem.SaveFile(DataHelper.GetTimerPathById(timer.TimerID), timerContent );
        }

        /// <summary>
        /// Duplicates are detected by TimerID only, so two timers with the same Bluetooth address
        /// but different TimerIDs are both added.
        /// </summary>
        public bool AddTimer(ITimer timer)
        {
            if (!TimerList.Any(x => x.TimerID.Equals(timer.TimerID)))
            {
                TimerList.Add(timer);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The file is deleted before the list entry, so a throwing delete leaves the list intact.
        /// An id not found in the list still returns true, because Remove receives null and simply
        /// removes nothing.
        /// </summary>
        public bool DeleteTimer(Guid timerId)
        {
            try
            {
                ApplicationContext.Instance.FileSystem.DeleteFile(DataHelper.GetTimerPathById(timerId));
                TimerList.Remove(GetTimerById(timerId));
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, "Error deleting timer " + ex.ToString());
                return false;
            }

            return true;
        }

        public ObservableCollection<ITimer> GetTimerList()
        {
            // Placeholder files are skipped; every other path is loaded and parsed as timer XML.
            List<string> timerPaths = ApplicationContext.Instance.FileSystem.GetPathsOfTimerFiles().Where(x => !x.EndsWith(".placeholder")).ToList();
            ObservableCollection<ITimer> timerlist = new ObservableCollection<ITimer>();

            foreach(string file in timerPaths)
            {
                Logger.Write(Level.Dev, "TimerManager->GetTimerList: File - " + file);
                ITimer timer = new Timer().FromXml(ApplicationContext.Instance.FileSystem.LoadFile(file));
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // A timer loaded without an Id gets one derived from its Bluetooth address,
                    // but only on Android and never on Windows.
                    if (timer.Id.Equals(Guid.Empty) && !String.IsNullOrEmpty(timer.BluetoothAddress) && Device.RuntimePlatform == Device.Android)
                    {
                        timer.Id = DataHelper.GetTimerIdFromMacAddress(timer.BluetoothAddress);
                    }
                }
                
                Logger.Write(Level.Dev, "TimerManager->GetTimerList: timer - " + timer.Name );
                timerlist.Add(timer);
            }

            return timerlist;
        }

        public ITimer GetTimerById(Guid timerId)
        {
            // Guid.Empty returns null at once. The main list is searched before the gateways, so a
            // match there wins over one in a gateway.
            if (timerId.Equals(Guid.Empty))
            {
                return null;
            }
            foreach (var timer in TimerList)
            {
                if (timer.TimerID.Equals(timerId))
                {
                    return timer;
                }
            }

            foreach (var lanTimer in DataManager.Instance.LanGatewayList)
            {
                foreach (var timer in lanTimer.LanGatewaySettings.ConnectedTimers)
                {
                    if (timer.TimerID.Equals(timerId))
                    {
                        return timer;
                    }
                }
            }

            return null;
        }
    }
}
