/*
 * Lets the user see the currently connected wireless network, mark it as trusted, and remove
 * networks from the trusted list, all through the proxy that the host must assign first.
 * RefreshWirelessList reloads the list box from the service. RefreshCurrentWireless then compares
 * the connected network against those list items, so it should run after the list is fresh. Both
 * buttons are set through SetControlEnabling, which also asks the service whether home zone
 * detection is on. Any proxy failure shows a channel, service or generic error and closes the
 * window hosting the control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Intel.DigitalFence;
using ProxyClient;
using Intel.DigitalFenceUI.Properties;

namespace Intel.DigitalFenceUI
{
    /// <summary>
    /// Interaction logic for HomeNetworkControl.xaml
    /// </summary>
    public partial class HomeNetworkControl : UserControl
    {
        public UICommunicationProxy proxy { get; set; }

        public HomeNetworkControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the message and then closes the window hosting this control, so any failure ends
        /// the whole dialog, not only this panel.
        /// </summary>
        private void showErrorAndClose(string message, Exception e)
        {
            MessageBox.Show(message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            Window window = Window.GetWindow(this);
            window.Close();
        }

        public void RefreshWirelessList()
        {
            try
            {
                List<WirelessData> allTrustedNetwork = proxy.GetHomeWirelessNetwork();
                // Items are cleared only after the fetch succeeds, so a failed fetch leaves the
                // old entries in place until the window closes.
                TrustedNetworkList.Items.Clear();

                foreach (WirelessData trustedNetwork in allTrustedNetwork)
                {
                    TrustedNetworkList.Items.Add(trustedNetwork);
                }
            }
            catch (UIChannelException ex)
            {
                showErrorAndClose(Properties.Resources.ErrorMessageChannel, ex);
            }
            catch (ServiceException ex)
            {
                showErrorAndClose(Properties.Resources.ErrorMessageService, ex);
            }
            catch (Exception ex)
            {
                showErrorAndClose(Properties.Resources.ErrorMessageGeneric, ex);
            }
        }

        public void RefreshCurrentWireless()
        {
            try
            {
                WirelessData currentWireless = proxy.GetConnectedWirelessNetwork();
                // With no connection the SSID is empty; a placeholder carrying the localized text
                // is shown, and adding stays disabled.
                if (string.Empty.Equals(currentWireless.SSID))
                {
                    UpdateConnectionName(new WirelessData(string.Empty, Properties.Resources.NoWirelessConnection), false);
                }
                else if (proxy.IsCurrentNetworkAWorkNetwork())
                {
                    UpdateConnectionName(new WirelessData(string.Empty, Properties.Resources.WorkNetwork), false);
                }
                else
                {
                    // Adding is offered only when the connected network is not already in the list
                    // box, judged by Contains and the equality WirelessData defines.
                    UpdateConnectionName(currentWireless, !getCurrentWirelessList().Contains(currentWireless));
                }
            }
            catch (UIChannelException ex)
            {
                showErrorAndClose(Properties.Resources.ErrorMessageChannel, ex);
            }
            catch (ServiceException ex)
            {
                showErrorAndClose(Properties.Resources.ErrorMessageService, ex);
            }
            catch (Exception ex)
            {
                showErrorAndClose(Properties.Resources.ErrorMessageGeneric, ex);
            }
        }

        private void TrustedNetworkListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // This sits inside a try because SetControlEnabling calls the proxy, which can
                // fail.
                SetControlEnabling(RemoveTrustedWirelessButton, TrustedNetworkList.SelectedItems.Count > 0);
            }
            catch (UIChannelException ex)
            {
                showErrorAndClose(Properties.Resources.ErrorMessageChannel, ex);
            }
            catch (ServiceException ex)
            {
                showErrorAndClose(Properties.Resources.ErrorMessageService, ex);
            }
            catch (Exception ex)
            {
                showErrorAndClose(Properties.Resources.ErrorMessageGeneric, ex);
            }
        }

        private void AddToTrustedNetworkButtonClicked(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            // The button is disabled before the call so a second click cannot repeat the add. It
            // is enabled again only when a later SetControlEnabling call on it allows that, as
            // happens in RefreshCurrentWireless.
            button.IsEnabled = false;

            AddToTrustedWirelessList();
        }

        private void AddToTrustedWirelessList()
        {
            try
            {
                // The network is fetched again from the service rather than taken from the
                // displayed value, so the network added is the one connected at click time.
                WirelessData currentConnectedNetwork = proxy.GetConnectedWirelessNetwork();

                DigitalFenceErrorCode adderResult = proxy.AddAsTrustedNetwork(currentConnectedNetwork);
                // Only these two results produce a warning; every other result passes silently.
                if (adderResult == DigitalFenceErrorCode.ErrorInvalidSecurity)
                {
                    MessageBox.Show(Properties.Resources.InvalidNetworkSecurity, Properties.Resources.NetworkSecurity, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if(adderResult == DigitalFenceErrorCode.ErrorNetworkInBlacklist)
                {
                    MessageBox.Show(Properties.Resources.NetworkNameInBlacklist, Properties.Resources.NetworkSecurity, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (UIChannelException ex)
            {
                showErrorAndClose(Properties.Resources.ErrorMessageChannel, ex);
            }
            catch (ServiceException ex)
            {
                showErrorAndClose(Properties.Resources.ErrorMessageService, ex);
            }
            catch (Exception ex)
            {
                showErrorAndClose(Properties.Resources.ErrorMessageGeneric, ex);
            }
        }

        private void RemoveTrustedWirelessButtonClicked(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            button.IsEnabled = false;

            try
            {
                // Removal goes only through the service, so the list box keeps its entries until
                // RefreshWirelessList reloads it. If one removal throws, the remaining selected
                // networks are skipped and the window closes.
                foreach (object itemSelected in TrustedNetworkList.SelectedItems)
                {
                    proxy.RemoveAsTrustedNetwork((WirelessData)itemSelected);
                }
            }
            catch (UIChannelException ex)
            {
                showErrorAndClose(Properties.Resources.ErrorMessageChannel, ex);
            }
            catch (ServiceException ex)
            {
                showErrorAndClose(Properties.Resources.ErrorMessageService, ex);
            }
            catch (Exception ex)
            {
                showErrorAndClose(Properties.Resources.ErrorMessageGeneric, ex);
            }
        }

        /// <summary>
        /// Binds the text box to the given network or placeholder, and recomputes both buttons, the
        /// remove button from the current selection.
        /// </summary>
        private void UpdateConnectionName(WirelessData connectionName, bool canBeAddedAsTrusted)
        {
            ConnectedWirelessTextBox.DataContext = connectionName;
            
            SetControlEnabling(AddToTrustedNetworkButton, canBeAddedAsTrusted);
            SetControlEnabling(RemoveTrustedWirelessButton, TrustedNetworkList.SelectedItems.Count > 0);
        }

        /// <summary>
        /// Copies the list box items into a typed list so Contains can compare WirelessData values;
        /// an item of another type would throw on the cast.
        /// </summary>
        private List<WirelessData> getCurrentWirelessList()
        {
            List<WirelessData> allTrustedNetwork = new List<WirelessData>();
            foreach (WirelessData trustedNetwork in TrustedNetworkList.Items)
            {
                allTrustedNetwork.Add(trustedNetwork);
            }
            return allTrustedNetwork;
        }

        public void SetControlEnabling(Button button, bool isEnabled)
        {
            button.IsEnabled = isEnabled;

            // When home zone detection is off, that overrides the requested state, so the button
            // stays disabled however it was asked to be set. Each call queries the service.
            if (!proxy.IsHomeZoneDetectionEnabled())
            {
                button.IsEnabled = false;
            }
        }
    }
}
