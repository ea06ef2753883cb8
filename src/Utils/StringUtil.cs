using System.Windows;

namespace ConfigApp.Utils
{
    public static class StringUtil
    {
        /// <summary>
        /// A UI string from the application's resources (App.xaml).
        /// </summary>
        public static string GetString(string key)
        {
            return Application.Current.TryFindResource(key) as string;
        }
    }
}
