using System.Windows;
using System.Windows.Controls;

namespace NorreRio.Views
{
    /// <summary>
    /// A plain notice that the machine is offline, shown when a sync cannot start.
    /// </summary>
    public class OfflineNoticeWindow : Window
    {
        public OfflineNoticeWindow()
        {
            Title = "NorreRio";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Content = new TextBlock
            {
                Text = "This computer is offline. The sync cannot run without an internet connection.",
                Margin = new Thickness(24),
                MaxWidth = 360,
                TextWrapping = TextWrapping.Wrap
            };
        }
    }
}
