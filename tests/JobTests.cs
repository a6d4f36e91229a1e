/*
 * Drives the ClockSync window, popup, preferences and command line end to end, using localhost as
 * the NTP server. The constructor gives each test a fresh temporary Preferences.Folder, and
 * Dispose deletes it, so saved settings never carry over between tests. UI tests show a MainForm,
 * find controls by their visible text, act on them, then poll with Until, which pumps the message
 * loop so the form's timers and posted callbacks can run. Command-line modes are tested by
 * launching the built executable through Exe and checking its output and exit code.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class JobTests : IDisposable
{
    public JobTests()
    {
        // Preferences.Folder is static, so every test shares it; this is why the assembly turns
        // off parallel test runs.
        Preferences.Folder = Path.Combine(Path.GetTempPath(), "clocksync-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Preferences.Folder);
        // Work posted back through this context runs only when messages are pumped, which Until
        // does through Application.DoEvents.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    }

    public void Dispose() { Directory.Delete(Preferences.Folder, true); }

    static T Find<T>(Form form, Func<string, bool> text) where T : Control
    {
        // Searches only the form's direct children, and First throws if nothing matches, which
        // fails the test at once.
        return form.Controls.OfType<T>().First(c => text(c.Text));
    }

    static void Until(Func<bool> done)
    {
        var wait = Stopwatch.StartNew();
        // Gives up after 20 seconds; the final Assert re-checks the condition, so a timeout fails
        // instead of passing silently.
        while (!done() && wait.Elapsed.TotalSeconds < 20) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(done());
    }

    static MainForm Open(string server)
    {
        var f = new MainForm(new string[0], false);
        f.Show();
        // The predicate accepts any text, so this picks the form's first ComboBox, the server box.
        Find<ComboBox>(f, t => true).Text = server;
        return f;
    }

    static string Exe(string arguments, out int exitCode)
    {
        var info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClockSync.exe") + " " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var p = Process.Start(info))
        {
            // Standard output comes first in the result, which the probe test relies on when it
            // uses StartsWith.
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            exitCode = p.ExitCode;
            return output;
        }
    }

    [Fact]
    public void MainWindowShowsLiveClockAndServer()
    {
        new Preferences { Server = "localhost" }.Save();
        using (var f = new MainForm(new string[0], false))
        {
            f.Show();
            // The clock label is the one whose text contains " UTC " and ends with " locale";
            // waiting for it to change shows that it updates by itself.
            Label time = Find<Label>(f, t => t.EndsWith(" locale") && t.Contains(" UTC "));
            string first = time.Text;
            Until(() => time.Text != first);
            Assert.Equal("localhost", Find<ComboBox>(f, t => true).Text);
        }
    }

    [Theory]
    [InlineData("localhost", "Misura completata")]
    [InlineData("", "Inserire un nome server NTP valido")]
    public void MeasureReachesTheServerOrRefusesTheName(string server, string outcome)
    {
        using (var f = Open(server))
        {
            // The status label is captured while it still reads "Pronto", because its text changes
            // after the click.
            Label status = Find<Label>(f, t => t.StartsWith("Pronto"));
            Find<Button>(f, t => t == "Misura scarto").PerformClick();
            Until(() => status.Text.StartsWith(outcome));
            // Whether the measurement succeeds or is refused, it must not record a sync time.
            Assert.Equal("", Preferences.Load().LastSyncUtc);
        }
    }

    [Fact]
    public void SyncSetsTheClockAndRecordsIt()
    {
        using (var f = Open("localhost"))
        {
            Label status = Find<Label>(f, t => t.StartsWith("Pronto"));
            Find<Button>(f, t => t == "Sincronizza adesso").PerformClick();
            Until(() => status.Text.StartsWith("Sincronizzato alle"));
            Assert.Equal("localhost", Preferences.Load().LastServer);
        }
    }

    [Fact]
    public void ApplyRefusesAnExpiredSample()
    {
        var sample = new Sample { Target = DateTime.UtcNow, Age = Stopwatch.StartNew() };
        // The sample is aged 10.5 seconds before Apply, which must refuse it with "Misura
        // scaduta".
        Thread.Sleep(10500);
        Assert.Contains("Misura scaduta", Assert.ThrowsAny<Exception>(() => Clock.Apply(sample)).Message);
    }

    [Fact]
    public void AutomaticSyncRunsWhenTheWindowIsShown()
    {
        new Preferences { Server = "localhost", Automatic = true }.Save();
        using (var f = new MainForm(new string[0], false))
        {
            f.Show();
            // Showing a form with Automatic set must, with no click, lead to a saved sync time.
            Until(() => Preferences.Load().LastSyncUtc != "");
        }
    }

    [Theory]
    [InlineData("2\n", 5)]
    [InlineData("5000\n", 1440)]
    public void PreferencesImportOldSettingsAndSurviveASave(string minutes, int clamped)
    {
        // The old settings.txt holds the server on line one and minutes on line two; 2 is raised
        // to 5 and 5000 lowered to 1440, a full day of minutes.
        File.WriteAllText(Path.Combine(Preferences.Folder, "settings.txt"), "localhost\n" + minutes);
        Preferences p = Preferences.Load();
        Assert.Equal("localhost", p.Server);
        Assert.Equal(clamped, p.Minutes);
        p.Automatic = true;
        p.Save();
        // The second save checks that a save made after the import still keeps Automatic.
        p.Save();
        Assert.True(Preferences.Load().Automatic);
    }

    [Fact]
    public void PopupShowsTheLastSyncOrNone()
    {
        using (var popup = new ClockPopup(() => { }))
        {
            var p = new Preferences();
            popup.RefreshTime(p);
            Assert.Contains(popup.Controls.OfType<Label>(), l => l.Text.StartsWith("Nessuna sincronizzazione"));
            // An offset of -250 ms must show as "-0.25000000 s", matching DisplayFormat.Offset.
            p.LastSyncUtc = DateTime.UtcNow.ToString("o"); p.LastServer = "localhost"; p.LastOffset = -250;
            popup.RefreshTime(p);
            Assert.Contains(popup.Controls.OfType<Label>(), l => l.Text.StartsWith("Ultima sincronizzazione") && l.Text.EndsWith("-0.25000000 s\nServer: localhost"));
        }
    }

    [Theory]
    [InlineData("localhost", 0, "Offset=")]
    [InlineData("127.0.0.2", 1, "Server non raggiungibile: 127.0.0.2")]
    public void ProbePrintsOffsetOrTheReason(string server, int exitCode, string output)
    {
        int code;
        Assert.StartsWith(output, Exe("--probe " + server, out code));
        Assert.Equal(exitCode, code);
    }

    [Fact]
    public void PreviewSavesTheWindowAsAnImage()
    {
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        int code;
        // The exit code is not checked; the test only needs the image file to exist.
        Exe("--preview " + file, out code);
        using (var image = Image.FromFile(file))
        using (var f = new MainForm(null, true))
        {
            f.Show();
            // The saved image must be exactly the size of a preview-mode window shown here.
            Assert.Equal(f.Size, image.Size);
        }
        // The delete comes after the using block, because Image.FromFile keeps the file locked
        // until the image is disposed.
        File.Delete(file);
    }
}
