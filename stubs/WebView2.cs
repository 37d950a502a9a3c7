// Stand-in for the Edge WebView2 runtime, which runs only on Windows: it runs no JavaScript and
// shows a page as its text. The page's actions come from standard input, through Input.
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
    public enum CoreWebView2HostResourceAccessKind { DenyCors }

    public enum CoreWebView2PermissionState { Default, Deny }

    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2PrintSettings
    {
        public bool ShouldPrintBackgrounds { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; }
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
        /// <summary>
        /// Starts true here, while the runtime's default for password autosave is false.
        /// </summary>
        public bool IsPasswordAutosaveEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs
    {
        public string Uri { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs
    {
        public string Uri { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs
    {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs
    {
        public string Source { get; set; }
        public string WebMessageAsJson { get; set; }
    }

    public class CoreWebView2
    {
        readonly Control view;
        readonly Dictionary<string, string> folders = new Dictionary<string, string>();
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

        // Unless cancelled, shows the mapped file's text, tags and scripts left out.
        public void Navigate(string uri)
        {
            var args = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            // Raised synchronously, and the page is shown before Navigate returns; the runtime's
            // Navigate returns at once and raises NavigationStarting later.
            NavigationStarting?.Invoke(this, args);
            if (args.Cancel) return;
            source = uri;
            Uri url = new Uri(uri);
            string folder, file = folders.TryGetValue(url.Host, out folder) ? Path.Combine(folder, url.AbsolutePath.TrimStart('/')) : "";
            string html = File.Exists(file) ? File.ReadAllText(file) : "";
            view.Text = Regex.Replace(Regex.Replace(html, @"(?s)<script.*?</script>|<[^>]*>", ""), @"\s*\n\s*", "\n").Trim();
        }

        // "navigate URL", "window URL", "message JSON", "permission" or "download"; answers that
        // nothing else shows are printed.
        public void Input(string line)
        {
            string[] words = (line.Trim() + " ").Split(new[] { ' ' }, 2);
            string rest = words[1].Trim();
            var window = new CoreWebView2NewWindowRequestedEventArgs { Uri = rest };
            var permission = new CoreWebView2PermissionRequestedEventArgs();
            var download = new CoreWebView2DownloadStartingEventArgs();
            switch (words[0])
            {
                case "navigate": Navigate(rest); break;
                case "message": WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = rest }); break;
                case "window": NewWindowRequested?.Invoke(this, window); Console.WriteLine("window handled: " + window.Handled); break;
                case "permission": PermissionRequested?.Invoke(this, permission); Console.WriteLine("permission: " + permission.State); break;
                case "download": DownloadStarting?.Invoke(this, download); Console.WriteLine("download cancelled: " + download.Cancel); break;
            }
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            // Prints the script instead of running it and always gives "null"; the runtime runs it
            // and gives the JSON of its result.
            Console.WriteLine(javaScript);
            return Task.FromResult("null");
        }

        // One page of the shown text in Helvetica; characters outside ASCII become "?".
        public Task<bool> PrintToPdfAsync(string resultFilePath, CoreWebView2PrintSettings printSettings)
        {
            // printSettings is ignored, and the PDF holds only the page's text; the runtime
            // renders the page itself and honours the settings.
            string text = "BT /F1 11 Tf 14 TL 40 800 Td";
            foreach (string line in view.Text.Split('\n'))
                text += " (" + Regex.Replace(Regex.Replace(line, @"[^ -~]", "?"), @"[\\()]", @"\$0") + ") Tj T*";
            string[] objects =
            {
                "<</Type/Catalog/Pages 2 0 R>>",
                "<</Type/Pages/Kids[3 0 R]/Count 1>>",
                "<</Type/Page/Parent 2 0 R/MediaBox[0 0 595 842]/Resources<</Font<</F1 4 0 R>>>>/Contents 5 0 R>>",
                "<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>",
                "<</Length " + (text.Length + 3) + ">>stream\n" + text + " ET\nendstream"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            string xref = "xref\n0 6\n0000000000 65535 f \n";
            for (int i = 0; i < objects.Length; i++)
            {
                xref += pdf.Length.ToString("D10") + " 00000 n \n";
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
    /// <summary>
    /// Derives from Label so the page text shows as its Text; the library's WebView2 is a Control
    /// that shows the rendered page.
    /// </summary>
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
                while ((line = Console.ReadLine()) != null) BeginInvoke((Action<string>)CoreWebView2.Input, line);
            }) { IsBackground = true }.Start();
            return Task.CompletedTask;
        }
    }
}
