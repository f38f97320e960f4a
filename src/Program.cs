/*
 * Entry point that removes a leftover ".old" copy of the running executable, ignoring any error,
 * then runs the main window on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace SeldaNia;

internal static class Program
{
    public const string DefaultUrl = "https://launcher.example/pack/";
    public const string DefaultServer = "play.server.example";

    [STAThread]
    static void Main()
    {
        // Updater: alte .old von einem /REPLACE-Update weg
        try
        {
            // If ProcessPath is null, this becomes just ".old", resolved against the current
            // directory.
            string old = (Environment.ProcessPath ?? "") + ".old";
            if (System.IO.File.Exists(old)) System.IO.File.Delete(old);
        }
        catch { }
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
