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
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            AppVersion = $"v{version?.Major}.{version?.Minor}.{version?.Build}";
        }
        catch 
        {
            // Label used when reading the version throws.
            AppVersion = "v1.0.0";
        }
        
        DataContext = this;
    }
}
