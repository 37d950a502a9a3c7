/*
 * Tests the Host form through the console-driven WebView2 stub. Each test gets a fresh temporary
 * folder as XDG_DATA_HOME and captures console output. It then sends page actions through Input or
 * Navigate and checks the shown text, the files written and the printed replies. Answer arms a
 * timer that clicks through the next modal dialog, so it has to be called before the action that
 * opens that dialog.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class HostTests
{
    /// <summary>
    /// Collects what the stub prints: scripts passed to ExecuteScriptAsync and the answers from
    /// Input.
    /// </summary>
    readonly StringWriter output = new StringWriter();
    /// <summary>
    /// A new GUID folder per test instance, so files from one test never satisfy another test's
    /// asserts.
    /// </summary>
    readonly string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    string answered;

    public HostTests()
    {
        // Under Mono the local application data folder follows XDG_DATA_HOME.
        Directory.CreateDirectory(data);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        // Console output is process-wide, so from here on every Console.WriteLine, including the
        // stub's, goes into output.
        Console.SetOut(output);
    }

    WebView2 Start()
    {
        var host = new Host();
        host.Show();
        // Takes the WebView2 to be the form's first control; the cast throws if Host adds another
        // control first.
        return (WebView2)host.Controls[0];
    }

    // Answers the dialog that opens next, once its modal loop runs.
    void Answer(bool accept)
    {
        // A WinForms timer ticks on the UI thread's message loop, which a modal dialog keeps
        // pumping, so Tick runs about 300 ms after the dialog has opened.
        var timer = new Timer { Interval = 300 };
        timer.Tick += delegate
        {
            timer.Stop();
            // The newest open form is taken to be the dialog to answer.
            Form form = Application.OpenForms[Application.OpenForms.Count - 1];
            // The dialog's caption is kept so a test can check which dialog appeared.
            answered = form.Text;
            // Mono's file dialog opens where it last saved; keep the file here.
            foreach (Control control in form.Controls)
                if (control is ComboBox && control.Text.EndsWith(".pdf")) control.Text = Path.Combine(data, control.Text);
            ((Button)(accept ? form.AcceptButton : form.CancelButton)).PerformClick();
        };
        // The timer is started before the dialog opens; if it ticks with no dialog open, it
        // answers whichever form is last in OpenForms.
        timer.Start();
    }

    [Fact]
    public void ShowsItsPageUnpackedIntoTheDataFolder()
    {
        WebView2 web = Start();
        string config = Path.Combine(data, "MediModul", "rezerwacje", "demo", "assets-3.0.0", "app-config.js");
        Assert.Contains("{app:'rezerwacje',edition:'demo',version:'3.0.0'}", File.ReadAllText(config));
        Assert.StartsWith("MediModuł\nZapisz raport PDF", web.Text);
        var settings = web.CoreWebView2.Settings;
        Assert.False(settings.AreDevToolsEnabled || settings.AreDefaultContextMenusEnabled || settings.IsStatusBarEnabled || settings.AreBrowserAcceleratorKeysEnabled || settings.IsPasswordAutosaveEnabled || settings.IsGeneralAutofillEnabled);
    }

    [Fact]
    public void ClosesWithAMessageWhenTheDataFolderCannotBeMade()
    {
        // A plain file named MediModul stands where the folder has to go, so the folder cannot be
        // created under that path.
        File.WriteAllText(Path.Combine(data, "MediModul"), "");
        var host = new Host();
        // Armed before Show because the test expects the message box to open modally during Show,
        // which blocks until it is answered.
        Answer(true);
        host.Show();
        Assert.Equal("MediModuł", answered);
        Assert.True(host.IsDisposed);
    }

    [Fact]
    public void PrintSavesThePageAsPdf()
    {
        WebView2 web = Start();
        // Accepting the save dialog that the print message is expected to open, with the file name
        // moved into the data folder by Answer.
        Answer(true);
        web.CoreWebView2.Input("message {\"action\":\"print\"}");
        string pdf = Path.Combine(data, "MediModul-rezerwacje-" + DateTime.Today.ToString("yyyy-MM-dd") + ".pdf");
        Assert.StartsWith("%PDF", File.ReadAllText(pdf));
        Assert.Contains("mediNativeError(\"Raport PDF zapisany.\")", output.ToString());
    }

    [Fact]
    public void PrintEndsQuietlyWhenCancelledAndReportsAMessageWithoutAction()
    {
        WebView2 web = Start();
        Answer(false);
        web.CoreWebView2.Input("message {\"action\":\"print\"}");
        // GetFiles lists only files directly in data, so the unpacked MediModul folder does not
        // count; a cancelled save must leave no PDF there.
        Assert.Empty(Directory.GetFiles(data));
        Assert.Equal("", output.ToString());
        // Same message without an action key; the test expects the page to be sent a save-failure
        // error.
        web.CoreWebView2.Input("message {\"name\":\"print\"}");
        Assert.Contains("mediNativeError(\"Nie udało się zapisać pliku: ", output.ToString());
    }

    [Fact]
    public void OnlyAllowedLinksLeaveTheVirtualHost()
    {
        WebView2 web = Start();
        // Expected to be cancelled: the shown text stays the Host page and nothing is printed.
        web.CoreWebView2.Navigate("https://example.org/");
        Assert.StartsWith("MediModuł", web.Text);
        Assert.Equal("", output.ToString());
        // Mono's Process.Start fails on a URL, and the page is told.
        web.CoreWebView2.Navigate("https://product-site.example/cennik");
        Assert.Contains("mediNativeError(", output.ToString());
        // The stub prints whether the handler set Handled, which is what this assert reads.
        web.CoreWebView2.Input("window mailto:support@vendor.example");
        Assert.Contains("window handled: True", output.ToString());
        // Navigating to the mapped virtual host shows the unpacked script file as text.
        web.CoreWebView2.Navigate("https://medimodul.local/app-config.js");
        Assert.StartsWith("window.MEDI_CONFIG", web.Text);
    }

    [Fact]
    public void PermissionsAreDeniedAndDownloadsCancelled()
    {
        WebView2 web = Start();
        web.CoreWebView2.Input("permission");
        web.CoreWebView2.Input("download");
        Assert.Contains("permission: Deny", output.ToString());
        Assert.Contains("download cancelled: True", output.ToString());
    }
}
