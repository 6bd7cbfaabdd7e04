using System.Windows;

namespace NorreRio
{
    /// <summary>
    /// Interaction logic for NorreRio.xaml
    /// </summary>
    public partial class App : Application
    {
    }

}
