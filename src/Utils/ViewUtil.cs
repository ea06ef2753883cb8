/*
 * Gives the application's main window, which the views cast to MainWindow.
 */
using System.Windows;

namespace ConfigApp.Utils
{
    public static class ViewUtil
    {
        public static Window GetMainWindow()
        {
            return Application.Current.MainWindow;
        }
    }
}
