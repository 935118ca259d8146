/*
 * Dialog window that shows the running assembly's version number when it opens and closes itself
 * when the Escape key is released.
 */
using MahApps.Metro.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Intel.DigitalFenceUI
{
    /// <summary>
    /// Interaction logic for MessageDialog.xaml
    /// </summary>
    public partial class MessageDialog : MetroWindow
    {
        public MessageDialog()
        {
            InitializeComponent();
            // The version is read from this program's own assembly, not from the service.
            Version.Text = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        private void MessageDialog_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
    }
}
