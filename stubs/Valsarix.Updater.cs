/*
 * Stand-in for the maker's updater library (namespace Valsarix.Updater), which is not published.
 * It holds only what the app calls. CheckAsync reads the newest version of an app id from an
 * update feed whose address is the setting VALSARIX_UPDATE_FEED (an environment variable): a GET of
 * <feed>/<app id> answers one line, "<version> [<download link>]". With no feed set, the quiet
 * check shows nothing and an asked one says that updates can't be checked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Valsarix.Updater
{
    public static class DirtyUpdate
    {
        /// <summary>
        /// Deletes the *.old files an update leaves beside the program it replaced; any failure is
        /// ignored so the start goes on.
        /// </summary>
        public static void CleanupAfterUpdate()
        {
            try
            {
                foreach (var f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.old"))
                    try { File.Delete(f); } catch { }
            }
            catch { }
        }
    }

    /// <summary>
    /// A strip that stays hidden until a check has something to say.
    /// </summary>
    public class DirtyUpdateBanner : Border
    {
        readonly string appId, appName;
        readonly TextBlock text = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White };

        public DirtyUpdateBanner(string appId, string appName)
        {
            this.appId = appId; this.appName = appName;
            Background = new SolidColorBrush(Color.FromRgb(0x2C, 0x3E, 0x50));
            Padding = new Thickness(10, 6, 10, 6); Margin = new Thickness(0, 0, 0, 10);
            Child = text;
            Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// asked is true when the user clicked "Check for updates": only then is "up to date" or a
        /// failure shown.
        /// </summary>
        public async Task CheckAsync(bool asked)
        {
            var feed = Environment.GetEnvironmentVariable("VALSARIX_UPDATE_FEED");
            if (string.IsNullOrEmpty(feed)) { if (asked) Show("No update feed is set, so updates can't be checked."); return; }
            var current = Assembly.GetEntryAssembly().GetName().Version;
            string[] answer;
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                    answer = (await http.GetStringAsync(feed.TrimEnd('/') + "/" + appId)).Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            }
            catch (Exception ex) { if (asked) Show("Couldn't check for updates: " + ex.Message); return; }
            Version newest;
            if (answer.Length == 0 || !Version.TryParse(answer[0].TrimStart('v', 'V'), out newest))
            {
                if (asked) Show("Couldn't check for updates: the feed gave no version.");
                return;
            }
            if (newest <= current) { if (asked) Show(appName + " is up to date (v" + current.ToString(2) + ")."); return; }
            var link = answer.Length > 1 ? answer[1] : feed;
            Show(appName + " v" + newest + " is available (you have v" + current.ToString(2) + "). Get it at ");
            var a = new Hyperlink(new Run(link)) { Foreground = Brushes.LightSkyBlue };
            a.Click += delegate { try { Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); } catch { } };
            text.Inlines.Add(a);
        }

        void Show(string message)
        {
            text.Inlines.Clear();
            text.Inlines.Add(new Run(message));
            Visibility = Visibility.Visible;
        }
    }
}
