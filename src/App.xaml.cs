using System.Windows;
namespace NorreRio;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Always show window in debug mode

#if DEBUG
        MainWindow window = new MainWindow();
        window.Show();
#endif
    }

}
