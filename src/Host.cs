/*
 * Hosts a bundled web app inside a WebView2 window. On load it unpacks the embedded web.zip into a
 * per-product folder under local application data and writes a config script beside it. It then
 * serves that folder from the virtual host medimodul.local. Navigation away from that host is
 * cancelled and only approved links open in the shell, while permissions and downloads are
 * refused. Message turns a print request from the page into a PDF, and Notify reports results back
 * to the page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal class Host : Form
{
    readonly WebView2 web;
    readonly JavaScriptSerializer json;
    string localRoot;

    public Host()
    {
        web = new WebView2();
        // The limit is raised so that large messages from the page can be deserialized without
        // hitting the serializer's length cap.
        json = new JavaScriptSerializer { MaxJsonLength = 150000000 };
        Text = "MediModuł — " + Product.Name + (Product.Demo ? " DEMO" : "");
        Width = 1360;
        Height = 900;
        MinimumSize = new Size(400, 550);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(243, 246, 248);
        web.Dock = DockStyle.Fill;
        Controls.Add(web);
        Load += Loaded;
        FormClosed += delegate { web.Dispose(); };
    }

    /// <summary>
    /// Load handler is async void. Any failure in any step, including a missing runtime, ends in
    /// the catch block, which shows the error and closes the form.
    /// </summary>
    async void Loaded(object sender, EventArgs e)
    {
        try
        {
            // The path depends on the product id and edition, so the current constants give
            // ...\MediModul\rezerwacje\demo.
            localRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MediModul", Product.Id, Product.Demo ? "demo" : "brak");
            Directory.CreateDirectory(localRoot);
            string www = Path.Combine(localRoot, "assets-3.0.0");
            Directory.CreateDirectory(www);
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("web.zip"))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string target = Path.GetFullPath(Path.Combine(www, entry.FullName));
                    if (!target.StartsWith(www + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(entry.Name)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (Stream input = entry.Open()) using (FileStream output = File.Create(target)) input.CopyTo(output);
                }
            // Written after extraction, so it replaces any app-config.js from the archive. The
            // page reads app id, edition and version from a frozen object.
            File.WriteAllText(Path.Combine(www, "app-config.js"), "window.MEDI_CONFIG=Object.freeze({app:'" + Product.Id + "',edition:'" + (Product.Demo ? "demo" : "brak") + "',version:'3.0.0'});");
            // Profile data is kept under localRoot\WebView. The environment must exist before
            // EnsureCoreWebView2Async, and CoreWebView2 settings and handlers can only be set
            // after that call.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(localRoot, "WebView"), new CoreWebView2EnvironmentOptions());
            await web.EnsureCoreWebView2Async(env);
            web.CoreWebView2.SetVirtualHostNameToFolderMapping("medimodul.local", www, CoreWebView2HostResourceAccessKind.DenyCors);
            web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            web.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            web.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            web.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            web.CoreWebView2.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs args)
            {
                // Any URI outside the virtual host, including other schemes, is cancelled and
                // passed to OpenExternal.
                if (!args.Uri.StartsWith("https://medimodul.local/", StringComparison.OrdinalIgnoreCase))
                {
                    args.Cancel = true;
                    OpenExternal(args.Uri);
                }
            };
            web.CoreWebView2.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs args)
            {
                args.Handled = true;
                OpenExternal(args.Uri);
            };
            web.CoreWebView2.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs args) { args.State = CoreWebView2PermissionState.Deny; };
            web.CoreWebView2.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs args) { args.Cancel = true; };
            web.CoreWebView2.WebMessageReceived += Message;
            // Set last so the mapping and all handlers are in place before the first page loads.
            web.Source = new Uri("https://medimodul.local/index.html");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Nie można uruchomić aplikacji. Wymagany jest Microsoft Edge WebView2 Runtime x64.\n\n" + ex.Message, "MediModuł", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    void OpenExternal(string url)
    {
        // Only this site prefix or this exact mailto address is opened, and anything else is
        // ignored without notice. Shell failures are reported to the page.
        if (url.StartsWith("https://product-site.example/", StringComparison.OrdinalIgnoreCase) || url.Equals("mailto:support@vendor.example", StringComparison.OrdinalIgnoreCase))
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch (Exception ex) { Notify(ex.Message); }
    }

    async void Notify(string text)
    {
        // Calls the page's mediNativeError only if the page defined it. The text is serialized as
        // a JSON string literal so that quotes cannot break the script. Does nothing before the
        // browser core exists.
        if (web.CoreWebView2 != null) await web.CoreWebView2.ExecuteScriptAsync("window.mediNativeError&&window.mediNativeError(" + json.Serialize(text) + ")");
    }

    async void Message(object sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (!args.Source.StartsWith("https://medimodul.local/")) return;
        try
        {
            var message = json.Deserialize<Dictionary<string, object>>(args.WebMessageAsJson);
            // A missing action key throws and is reported by the catch block. Any action other
            // than print does nothing.
            string action = Convert.ToString(message["action"]);
            if (action == "print")
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Filter = "Dokument PDF (*.pdf)|*.pdf";
                    dialog.FileName = "MediModul-" + Product.Id + "-" + DateTime.Today.ToString("yyyy-MM-dd") + ".pdf";
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    var settings = web.CoreWebView2.Environment.CreatePrintSettings();
                    settings.ShouldPrintBackgrounds = true;
                    settings.ShouldPrintHeaderAndFooter = false;
                    // Prints backgrounds but no header or footer. The returned flag picks the
                    // message shown to the user.
                    bool saved = await web.CoreWebView2.PrintToPdfAsync(dialog.FileName, settings);
                    Notify(saved ? "Raport PDF zapisany." : "Nie udało się zapisać PDF.");
                }
        }
        catch (Exception ex) { Notify("Nie udało się zapisać pliku: " + ex.Message); }
    }
}
