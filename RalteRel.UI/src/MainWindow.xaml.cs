/*
 * Main window whose web view resolves services from the already built application host.
 */
using Serilog;

namespace RalteRel.UI;

public partial class MainWindow : System.Windows.Window
{
    public MainWindow()
    {
        InitializeComponent();
        WebView.Services = App.Services;
    }
}
