using System;
using System.ComponentModel;
using System.Windows.Threading;
using Welnodex.V16.Windows.MessageService.Messaging;

// The window lives in Welnodex.V16.Windows rather than in the Splashscreen namespace: App.cs
// imports System.Windows, whose SplashScreen class would otherwise make "new SplashScreen()"
// ambiguous there.
namespace Welnodex.V16.Windows
{
    /// <summary>
    /// Interaction logic for SplashScreen.xaml: shows the latest start-up step of MessageListener.
    /// </summary>
    public partial class SplashScreen : System.Windows.Window
    {
        public SplashScreen()
        {
            InitializeComponent();

            DataContext = MessageListener.Instance;
            MessageListener.Instance.PropertyChanged += OnMessageChanged;
            Closed += (s, e) => MessageListener.Instance.PropertyChanged -= OnMessageChanged;
        }

        private void OnMessageChanged(object sender, PropertyChangedEventArgs e)
        {
            // The start-up steps run on the UI thread, so the new text is rendered before the next
            // step blocks the thread again.
            if (Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
            }
        }
    }
}
