/*
 * Starts a single-threaded Windows Forms application whose only window is the Host form.
 */
using System;
using System.Windows.Forms;

internal static class Entry
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Host());
    }
}
