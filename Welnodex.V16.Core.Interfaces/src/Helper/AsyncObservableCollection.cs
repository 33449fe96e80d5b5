/*
 * Raises collection and property change notifications on the synchronization context that was
 * current when the instance was created, so changes made on any thread reach handlers on that
 * context. The changing thread waits until those handlers return.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;

namespace Welnodex.V16.Core.Interfaces.Helper
{
    // using this class you can update a observablecollection from any thread
    public class AsyncObservableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Set on the thread that creates the instance; it is null when that thread has no context,
        /// and then every notification is raised on whichever thread makes the change.
        /// </summary>
        private SynchronizationContext _synchronizationContext = SynchronizationContext.Current;

        public AsyncObservableCollection()
        {
        }

        public AsyncObservableCollection(System.Collections.Generic.IEnumerable<T> list)
            : base(list)
        {
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (_synchronizationContext == null || SynchronizationContext.Current == _synchronizationContext)
            {
                RaiseCollectionChanged(e);
            }
            else
            {
                // Send is synchronous, so the modifying thread blocks until the handlers on the
                // captured context have finished.
                _synchronizationContext.Send(RaiseCollectionChanged, e);
            }
        }

        /// <summary>
        /// Takes object to match the callback signature that Send needs; the argument is the event
        /// args passed to OnCollectionChanged.
        /// </summary>
        private void RaiseCollectionChanged(object param)
        {
            base.OnCollectionChanged((NotifyCollectionChangedEventArgs) param);
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (_synchronizationContext == null || SynchronizationContext.Current == _synchronizationContext)
            {
                RaisePropertyChanged(e);
            }
            else
            {
                _synchronizationContext.Send(RaisePropertyChanged, e);
            }
        }

        private void RaisePropertyChanged(object param)
        {
            base.OnPropertyChanged((PropertyChangedEventArgs) param);
        }
    }
}
