/*
 * Debug panel whose buttons call the service proxy directly: one triggers the wake logic, and the
 * other asks whether the device is in a safe zone and shows the answer. The host must assign proxy
 * before either button is used. Any failure is shown in an error box with the exception text, and
 * the panel stays open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Intel.DigitalFence;
using ProxyClient;
using Intel.DigitalFenceUI.Properties;

namespace Intel.DigitalFenceUI
{
    /// <summary>
    /// Interaction logic for DebugControl.xaml
    /// </summary>
    public partial class DebugControl : UserControl
    {
        public UICommunicationProxy proxy { get; set; }

        private void showError(string message, Exception e)
        {
            MessageBox.Show(message + "\n" + e.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public DebugControl()
        {
            InitializeComponent();
        }

        private void TriggerWakeLogicClick(object sender, RoutedEventArgs e)
        {
            try
            {
                proxy.TriggerWakeLogic();
            }
            catch (Exception ex)
            {
                showError(Properties.Resources.ErrorMessageGeneric, ex);
            }
        }

        private void IsInSafeZoneClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The boolean is shown as localized true or false text.
                txtInSafeZone.Text = proxy.IsInSafeZone() ? Properties.Resources.True : Properties.Resources.False;
            }
            catch (Exception ex)
            {
                showError(Properties.Resources.ErrorMessageGeneric, ex);
            }
        }
    }
}
