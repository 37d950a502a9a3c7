// Stand-in for the Edge WebView2 runtime, which runs only on Windows: it runs no JavaScript and
// shows a page as its text. What the page would do comes from standard input, one action a line:
// "navigate URL", "window URL", "message JSON", "permission", "download". Scripts the host runs
// are printed on standard output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2PrintSettings
    {
        public bool ShouldPrintBackgrounds { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; } = true;
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2PrintSettings CreatePrintSettings()
        {
            return new CoreWebView2PrintSettings();
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2
    {
        readonly Control view;
        readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string source = "about:blank";

        internal CoreWebView2(Control view, CoreWebView2Environment environment)
        {
            this.view = view;
            Environment = environment;
        }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            folders[hostName] = folderPath;
        }

        public CoreWebView2NavigationStartingEventArgs Navigate(string uri)
        {
            var args = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, args);
            if (args.Cancel) return args;
            source = uri;
            var url = new Uri(uri);
            string folder, file = folders.TryGetValue(url.Host, out folder) ? Path.Combine(folder, url.AbsolutePath.TrimStart('/')) : "";
            string html = File.Exists(file) ? File.ReadAllText(file) : "";
            view.Text = Regex.Replace(Regex.Replace(html, @"(?s)<script.*?</script>|<[^>]*>", ""), @"\s*\n\s*", "\n").Trim();
            return args;
        }

        public CoreWebView2NewWindowRequestedEventArgs RequestNewWindow(string uri)
        {
            var args = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            NewWindowRequested?.Invoke(this, args);
            return args;
        }

        public void PostMessageFromPage(string json)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = json });
        }

        public CoreWebView2PermissionRequestedEventArgs RequestPermission()
        {
            var args = new CoreWebView2PermissionRequestedEventArgs();
            PermissionRequested?.Invoke(this, args);
            Console.WriteLine("permission: " + args.State);
            return args;
        }

        public CoreWebView2DownloadStartingEventArgs StartDownload()
        {
            var args = new CoreWebView2DownloadStartingEventArgs();
            DownloadStarting?.Invoke(this, args);
            Console.WriteLine("download cancelled: " + args.Cancel);
            return args;
        }

        internal void Input(string line)
        {
            string[] parts = line.Trim().Split(new[] { ' ' }, 2);
            string rest = parts.Length > 1 ? parts[1] : "";
            switch (parts[0])
            {
                case "navigate": Navigate(rest); break;
                case "window": RequestNewWindow(rest); break;
                case "message": PostMessageFromPage(rest); break;
                case "permission": RequestPermission(); break;
                case "download": StartDownload(); break;
            }
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Console.WriteLine(javaScript);
            return Task.FromResult("null");
        }

        // A one-page PDF holding the page's text in a standard font; other characters become "?".
        public Task<bool> PrintToPdfAsync(string resultFilePath, CoreWebView2PrintSettings printSettings)
        {
            var text = new StringBuilder("BT /F1 11 Tf 14 TL 40 800 Td");
            foreach (string line in view.Text.Split('\n'))
                text.Append(" (" + Regex.Replace(Regex.Replace(line, @"[^ -~]", "?"), @"[\\()]", @"\$0") + ") Tj T*");
            string[] objects =
            {
                "<</Type/Catalog/Pages 2 0 R>>",
                "<</Type/Pages/Kids[3 0 R]/Count 1>>",
                "<</Type/Page/Parent 2 0 R/MediaBox[0 0 595 842]/Resources<</Font<</F1 4 0 R>>>>/Contents 5 0 R>>",
                "<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>",
                "<</Length " + (text.Length + 3) + ">>stream\n" + text + " ET\nendstream"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var xref = new StringBuilder("xref\n0 6\n0000000000 65535 f \n");
            for (int i = 0; i < objects.Length; i++)
            {
                xref.Append(pdf.Length.ToString("D10") + " 00000 n \n");
                pdf.Append(i + 1 + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            pdf.Append(xref + "trailer\n<</Size 6/Root 1 0 R>>\nstartxref\n" + pdf.Length + "\n%%EOF\n");
            try
            {
                File.WriteAllText(resultFilePath, pdf.ToString(), Encoding.ASCII);
                return Task.FromResult(true);
            }
            catch (Exception)
            {
                return Task.FromResult(false);
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    // Shows the loaded page's text, so one look at the window tells which page loaded.
    public class WebView2 : Label
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            set { CoreWebView2.Navigate(value.ToString()); }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(this, environment);
            // The page's actions are read off the UI thread and raised on it, as the runtime does.
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    BeginInvoke((Action<string>)CoreWebView2.Input, line);
            }) { IsBackground = true }.Start();
            return Task.CompletedTask;
        }
    }
}
