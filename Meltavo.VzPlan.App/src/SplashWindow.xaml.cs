/*
 * Shows the running assembly's version once InitializeComponent has created the text block.
 */
using System.Reflection;
using System.Windows;

namespace Meltavo.VzPlan.App;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        VersionText.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version?.ToString(3);
    }
}
