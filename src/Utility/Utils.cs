using System.Windows;
using NessusReport.Resources;

namespace NessusReport.Utility
{
    public static class Utils
    {
        /// <summary>
        /// Loads the saved language's strings into the application's resources, so that the report
        /// code running on a worker thread finds them with Application.Current.FindResource.
        /// </summary>
        public static void SetLanguageDictionary()
        {
            Application.Current.Dispatcher.Invoke(() =>
                LocUtil.ApplyDictionary(Application.Current.Resources, Properties.Settings.Default.Language));
        }
    }
}
