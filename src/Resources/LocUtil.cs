using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;

namespace NessusReport.Resources
{
    /// <summary>
    /// Switches the string dictionary (Resources/StringResources.{culture}.xaml) that the window
    /// and the report code read their texts from.
    /// </summary>
    public static class LocUtil
    {
        private const string DefaultCulture = "en-US";

        public static void SetDefaultLanguage(Window window)
        {
            SwitchLanguage(window, DefaultCulture);
        }

        public static void SwitchLanguage(Window window, string culture)
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
            ApplyDictionary(window.Resources, culture);
        }

        /// <summary>
        /// Puts the culture's dictionary into resources in place of the string dictionary already
        /// merged there; an empty culture means the default one.
        /// </summary>
        internal static void ApplyDictionary(ResourceDictionary resources, string culture)
        {
            if (string.IsNullOrEmpty(culture))
            {
                culture = DefaultCulture;
            }
            var dictionary = new ResourceDictionary
            {
                Source = new Uri("/NessusReport;component/Resources/StringResources." + culture + ".xaml", UriKind.Relative)
            };
            var current = resources.MergedDictionaries.FirstOrDefault(d => d.Source != null && d.Source.OriginalString.Contains("StringResources."));
            if (current != null)
            {
                resources.MergedDictionaries.Remove(current);
            }
            resources.MergedDictionaries.Add(dictionary);
        }
    }
}
