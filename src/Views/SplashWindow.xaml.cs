using System.Reflection;
using System.Windows;

namespace Ralvelia.Views;

public partial class SplashWindow : Window
{
    public string AppVersion { get; }

    public SplashWindow()
    {
        InitializeComponent();
        try
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            AppVersion = $"v{version?.Major}.{version?.Minor}.{version?.Build}";
        }
        catch
        {
            // Fallback text if reading the assembly version throws.
            AppVersion = "v1.0.0";
        }
        // The window binds to itself so the XAML can read AppVersion.
        this.DataContext = this;
    }
}
