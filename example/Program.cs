// The phone's part, for a demo run: starts the mail stand-in with a seed file, points the web proxy and
// the trust at it, creates the App on the phone stand-in's UI thread, navigates to the manifest's start
// page, pumps the UI thread, prints the pages reached and what the shown page's view model holds, and stops.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Telderia.Stubs.MailServer;
using Telderia.UI;

namespace Telderia.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var seed = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "seed.json");
            using (var server = MailServer.Start(seed))
            {
                server.UseAsProxy();
                var pages = new List<string>();
                var frame = Start(pages);
                PhoneHost.PumpUntilIdle(TimeSpan.FromSeconds(15));

                Console.WriteLine("Pages reached: " + string.Join(" -> ", pages));
                var page = PhoneHost.Run(() => frame.Content as PhoneApplicationPage);
                Console.WriteLine("Shown page: " + (page == null ? "none" : page.GetType().Name));
                if (page != null)
                {
                    PhoneHost.Run(() => Print(page.DataContext));
                }
                PhoneHost.Stop();
            }
            return 0;
        }

        /// <summary>
        /// Creates the App on the UI thread and navigates to the start page named in WMAppManifest.xml;
        /// every page the frame shows is added to pages.
        /// </summary>
        public static PhoneApplicationFrame Start(List<string> pages)
        {
            PhoneHost.StartUiThread();
            var frame = PhoneHost.Run(() =>
            {
                var app = new App();
                var root = (PhoneApplicationFrame)app.RootVisual;
                root.Navigated += (sender, e) => pages.Add(e.Content.GetType().Name);
                return root;
            });
            PhoneHost.RootFrame = frame;
            PhoneHost.Launch(StartPage());
            return frame;
        }

        public static string StartPage()
        {
            var manifest = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "WMAppManifest.xml"));
            var task = manifest.Descendants("DefaultTask").Single();
            return "/" + task.Attribute("NavigationPage").Value;
        }

        private static void Print(object viewModel)
        {
            if (viewModel == null)
            {
                return;
            }
            Console.WriteLine("View model: " + viewModel.GetType().Name);
            foreach (var property in viewModel.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0))
            {
                if (typeof(ICommand).IsAssignableFrom(property.PropertyType))
                {
                    continue;
                }
                object value;
                try
                {
                    value = property.GetValue(viewModel);
                }
                catch (Exception e)
                {
                    value = "(" + (e.InnerException ?? e).GetType().Name + ")";
                }
                var list = value as IEnumerable;
                if (list != null && !(value is string))
                {
                    value = "[" + string.Join(", ", list.Cast<object>().Take(20)) + "]";
                }
                Console.WriteLine("  " + property.Name + " = " + value);
            }
        }
    }
}
