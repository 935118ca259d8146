using System;
using System.Windows;
using ProxyClient;

namespace Intel.DigitalFenceUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private UICommunicationProxy proxy = new UICommunicationProxy();

        public MainWindow()
        {
            InitializeComponent();
            homeNetworkControl.proxy = proxy;
            debugControl.proxy = proxy;

            // The service calls back on its own thread
            proxy.ConnectionChanged += (sender, e) => Dispatcher.BeginInvoke(new Action(Refresh));
            proxy.ConfigurationChanged += (sender, e) => Dispatcher.BeginInvoke(new Action(Refresh));
        }

        /// <summary>
        /// The list is refreshed first: the current network's Add state depends on it.
        /// </summary>
        private void Refresh()
        {
            homeNetworkControl.RefreshWirelessList();
            homeNetworkControl.RefreshCurrentWireless();
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            Refresh();
        }

        private void AboutClick(object sender, RoutedEventArgs e)
        {
            new MessageDialog { Owner = this }.ShowDialog();
        }

        private void WindowClosed(object sender, EventArgs e)
        {
            proxy.Close();
        }
    }
}
