// Stand-in for MahApps.Metro (not served): MetroWindow is a plain WPF window here, enough for the
// UI's MessageDialog to build.
using System.Windows;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}
