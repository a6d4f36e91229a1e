/*
 * Entry point that picks a mode from the first argument: maintaining the logon task, probing an
 * NTP server, saving a picture of a window, or running the tray clock. The startup and probe modes
 * report failures on standard error with exit code 1, and return before any UI setup. The preview
 * modes draw a form into the image file named by the second argument. Normal runs hold an
 * exclusive lock file in the preferences folder for their whole lifetime, so a second launch exits
 * instead of opening another window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // The task is rewritten or removed only when it exists and is enabled; otherwise this mode
        // does nothing and exits with code 0.
        if (args.Length > 0 && (args[0] == "--remove-startup" || args[0] == "--refresh-startup"))
        {
            try
            {
                if (Startup.Enabled())
                {
                    // Without admin rights the same command is relaunched through the runas verb,
                    // which asks for elevation, and the child's exit code becomes this process's
                    // exit code.
                    if (!Clock.Admin)
                    {
                        Process p = Process.Start(new ProcessStartInfo(Application.ExecutablePath, args[0]) { UseShellExecute = true, Verb = "runas" });
                        p.WaitForExit();
                        Environment.ExitCode = p.ExitCode;
                    }
                    else Startup.Set(args[0] == "--refresh-startup");
                }
            }
            catch (Exception caught)
            {
                Console.Error.WriteLine(caught.Message);
                Environment.ExitCode = 1;
            }
            return;
        }

        if (args.Length > 0 && args[0] == "--probe")
        {
            try
            {
                // Uses the server given as the second argument, or time.cloudflare.com when none
                // is given.
                var s = Ntp.Query(args.Length > 1 ? args[1] : "time.cloudflare.com");
                Console.WriteLine("Offset={0:F2} ms Delay={1:F2} ms", s.Offset, s.Delay);
            }
            catch (Exception caught)
            {
                Console.Error.WriteLine(caught.Message);
                Environment.ExitCode = 1;
            }
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (args.Length > 1 && args[0] == "--preview")
            using (var f = new MainForm(null, true))
            {
                f.Show();
                // Pumps pending messages so the newly shown form lays out and paints before it is
                // captured.
                Application.DoEvents();
                using (var bitmap = new Bitmap(f.Width, f.Height))
                {
                    f.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                    bitmap.Save(args[1]);
                }
            }
        else if (args.Length > 1 && args[0] == "--preview-popup")
            using (var f = new ClockPopup(() => { }))
            {
                f.RefreshTime(new Preferences());
                f.Show();
                Application.DoEvents();
                using (var bitmap = new Bitmap(f.Width, f.Height))
                {
                    f.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                    bitmap.Save(args[1]);
                }
            }
        else
        {
            Directory.CreateDirectory(Preferences.Folder);
            FileStream instance = null;
            // Up to 30 tries, 100 ms apart (about three seconds), give an instance that is just
            // closing time to release the lock.
            for (int attempt = 0; attempt < 30 && instance == null; attempt++)
            {
                try { instance = new FileStream(Path.Combine(Preferences.Folder, "instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) { Thread.Sleep(100); }
            }
            if (instance == null)
            {
                if (Array.IndexOf(args, "--tray") < 0)
                    MessageBox.Show("PRITENOR CLUB Clock Sync è già aperto. Usa l'icona monitor nell'area di notifica.", "PRITENOR CLUB Clock Sync");
                return;
            }
            using (instance)
            using (var mutex = new Mutex(false, @"Local\PritenorClubClockSync"))
                Application.Run(new MainForm(args, false));
        }
    }
}
