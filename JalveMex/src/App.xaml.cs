using System.Windows;

namespace JalveMex
{
    /// <summary>
    /// Opens MainWindow, which reads the -key value launch arguments itself when it loads.
    /// </summary>
    public partial class App : Application
    {
    }
}
