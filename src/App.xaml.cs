using System.Windows;

namespace ConfigApp
{
    /// <summary>
    ///   Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
