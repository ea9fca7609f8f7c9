/*
 * On exit, releases the main window's recognizer when it is a MainWindow, then runs normal
 * shutdown.
 */
using System.Windows;

namespace MiveRia.Desktop
{
    public partial class App : Application
    {
        protected override void OnExit(ExitEventArgs e)
        {
            if (Current.MainWindow is MainWindow window)
                window.DisposeRecognizer();

            base.OnExit(e);
        }
    }
}
