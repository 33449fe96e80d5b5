using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Welnodex.V16.Windows.PresentationUtility.BaseClass
{
    /// <summary>
    /// Base of every view model: raises PropertyChanged for the bindings of its view. Safe to call
    /// from any thread, since WPF marshals property change notifications of plain properties itself.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        #region INotified Property

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged; without an argument the calling property's name is used.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the handler first avoids a lost subscriber between the null check and the
            // call.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion INotified Property
    }
}
