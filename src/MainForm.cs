/*
 * Shows a window that measures how far the local clock is from an NTP server and, when asked,
 * corrects it, then keeps running in the tray. The buttons, the 250 ms ticker and the Shown
 * handler all go through Run, which queries Ntp.Query off the UI thread, shows the offset and,
 * when applying, calls Clock.Apply and records the result in prefs. Without admin rights, actions
 * that need them relaunch the executable elevated with an argument (--sync, --startup-on,
 * --startup-off), and the new instance acts on it in Shown. The loading flag mutes the change
 * handlers during construction and programmatic checkbox updates, busy blocks overlapping runs,
 * and the since stopwatch times the automatic interval.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Net.Sockets;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;

internal class MainForm : Form
{
    private ComboBox server = new ComboBox();
    private NumericUpDown interval = new NumericUpDown();
    private CheckBox automatic = new CheckBox(), startup = new CheckBox();
    private Label time = new Label(), status = new Label(), offset = new Label();
    private Button measure = new Button(), sync = new Button();
    private TextBox log = new TextBox();
    private NotifyIcon tray = new NotifyIcon();
    private Timer ticker = new Timer();
    /// <summary>
    /// Measures the time since the last run or interval change; the ticker compares its elapsed
    /// minutes with the interval value to decide when an automatic sync is due.
    /// </summary>
    private Stopwatch since = Stopwatch.StartNew();
    private Preferences prefs;
    private ClockPopup popup;
    private Icon monitor;
    private bool busy, loading, exitRequested, preview;
    private string[] args;

    /// <summary>
    /// In preview mode no preferences are loaded or saved, the tray icon stays hidden, and the
    /// ticker and Shown handler never start a sync.
    /// </summary>
    public MainForm(string[] arguments = null, bool isPreview = false)
    {
        args = arguments ?? new string[0];
        preview = isPreview;
        loading = true;
        string error = null;
        // A failed load falls back to defaults; the message is kept and logged at the end of the
        // constructor, once the log box exists.
        try { prefs = preview ? new Preferences() : Preferences.Load(); }
        catch (Exception ex) { prefs = new Preferences(); error = ex.Message; }

        Text = "PRITENOR CLUB Clock Sync 1.2";
        ClientSize = new Size(660, 600);
        MinimumSize = new Size(676, 639);
        Font = new Font("Segoe UI", 10);
        BackColor = Color.FromArgb(245, 247, 250);
        monitor = Artwork.ClockSync();
        Icon = monitor;

        Controls.Add(new Label { Text = "PRITENOR CLUB Clock Sync", Font = new Font("Segoe UI", 22, FontStyle.Bold), AutoSize = true, Location = new Point(24, 16) });
        time.SetBounds(24, 94, 610, 40);
        time.Font = new Font("Consolas", 19);
        Controls.Add(time);
        Controls.Add(new Label { Text = "Server NTP", Location = new Point(26, 151), AutoSize = true });
        server.SetBounds(130, 147, 500, 30);
        server.Items.AddRange(new object[] { "time.cloudflare.com", "time.google.com", "pool.ntp.org" });
        server.Text = prefs.Server;
        Controls.Add(server);
        measure.Text = "Misura scarto";
        measure.SetBounds(26, 193, 175, 38);
        measure.Click += async (s, e) => await Run(false);
        Controls.Add(measure);
        sync.Text = "Sincronizza adesso";
        sync.SetBounds(215, 193, 190, 38);
        sync.Click += async (s, e) => await Run(true);
        Controls.Add(sync);
        Button drop = new Button { Text = "Riduci nel tray" };
        drop.SetBounds(420, 193, 210, 38);
        drop.Click += (s, e) => Hide();
        Controls.Add(drop);
        automatic.Text = "Sincronizza ogni";
        automatic.SetBounds(26, 245, 175, 30);
        automatic.Checked = prefs.Automatic;
        Controls.Add(automatic);
        interval.SetBounds(205, 245, 75, 30);
        interval.Minimum = 5; interval.Maximum = 1440;
        // NumericUpDown throws if Value is outside Minimum..Maximum, so the stored minutes are
        // clamped first: 2 becomes 5, 3000 becomes 1440.
        interval.Value = Math.Max(5, Math.Min(1440, prefs.Minutes));
        Controls.Add(interval);
        Controls.Add(new Label { Text = "minuti", Location = new Point(290, 250), AutoSize = true });
        startup.Text = "Avvia automaticamente all'accesso a Windows (nel tray)";
        startup.SetBounds(26, 281, 604, 30);
        Controls.Add(startup);
        // If reading the startup setting fails, the checkbox is disabled so the user cannot toggle
        // a setting that cannot be read.
        try { startup.Checked = !preview && Startup.Enabled(); }
        catch (Exception ex) { error = "Avvio automatico: " + ex.Message; startup.Enabled = false; }
        offset.SetBounds(26, 329, 604, 32);
        offset.Font = new Font("Segoe UI", 15, FontStyle.Bold);
        offset.Text = "Scarto: —";
        Controls.Add(offset);
        status.SetBounds(26, 369, 604, 48);
        status.Text = Clock.Admin ? "Pronto. Seleziona Misura o Sincronizza." : "Misura disponibile. Per sincronizzare, autorizza Windows quando richiesto.";
        Controls.Add(status);
        log.SetBounds(26, 427, 604, 147);
        log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical;
        log.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        Controls.Add(log);

        popup = new ClockPopup(() => OpenMain());
        popup.Icon = monitor;
        tray.Icon = monitor;
        tray.Text = "PRITENOR CLUB Clock Sync";
        tray.Visible = !preview;
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("Orologio e ultima sincronizzazione", null, (s, e) => popup.OpenAt(Cursor.Position, prefs));
        menu.Items.Add("Apri impostazioni", null, (s, e) => OpenMain());
        menu.Items.Add("Esci", null, (s, e) =>
        {
            if (MessageBox.Show("Vuoi uscire da PRITENOR CLUB Clock Sync?", "PRITENOR CLUB Clock Sync",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                exitRequested = true; Close();
            }
        });
        tray.ContextMenuStrip = menu;
        tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) popup.OpenAt(Cursor.Position, prefs); };
        tray.DoubleClick += (s, e) => OpenMain();
        // Turning on automatic sync without admin rights saves and relaunches elevated with
        // --sync, because the ticker could not apply a correction in this instance.
        automatic.CheckedChanged += (s, e) => { if (loading) return; since.Restart(); Save(); if (automatic.Checked && !Clock.Admin) Relaunch("--sync"); };
        interval.ValueChanged += (s, e) => { if (!loading) { since.Restart(); Save(); } };
        server.Leave += (s, e) => Save();
        startup.CheckedChanged += (s, e) =>
        {
            if (loading) return;
            bool enabled = startup.Checked;
            if (!Clock.Admin)
            {
                // The box is reverted under loading so this handler is not re-entered; the
                // elevated instance sets the real value when it handles --startup-on or
                // --startup-off.
                loading = true; startup.Checked = !enabled; loading = false;
                Relaunch(enabled ? "--startup-on" : "--startup-off");
            }
            else ConfigureStartup(enabled);
        };
        ticker.Interval = 250;
        // With an interval of 60, the first tick after since reaches 60 minutes starts Run(true);
        // Run's finally restarts since. Without admin, since is restarted here so the waiting
        // message is shown again only once per interval.
        ticker.Tick += async (s, e) =>
        {
            UpdateClock();
            if (!preview && automatic.Checked && !busy && since.Elapsed.TotalMinutes >= (double)interval.Value)
            {
                if (Clock.Admin) await Run(true);
                else { since.Restart(); status.Text = "Sincronizzazione automatica in attesa: premere Sincronizza e autorizzare Windows."; }
            }
        };
        ticker.Start();
        Shown += async (s, e) =>
        {
            if (preview) return;
            if (Array.IndexOf(this.args, "--startup-on") >= 0) ConfigureStartup(true);
            if (Array.IndexOf(this.args, "--startup-off") >= 0) ConfigureStartup(false);
            if (Array.IndexOf(this.args, "--tray") >= 0) Hide();
            // && binds tighter than ||, so this syncs when --sync was passed, or when automatic
            // sync is on and the process is elevated.
            if (Array.IndexOf(this.args, "--sync") >= 0 || automatic.Checked && Clock.Admin) await Run(true);
        };
        FormClosing += (s, e) =>
        {
            // Only a user close is turned into hiding to the tray; the Exit menu sets
            // exitRequested, and other close reasons such as Windows shutting down close the form.
            if (!preview && !exitRequested && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        };
        if (error != null) Log(error);
        loading = false;
        UpdateClock();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (!preview) Save();
            ticker.Dispose(); tray.Dispose();
            if (popup != null) popup.Dispose();
            if (monitor != null) monitor.Dispose();
        }
        base.Dispose(disposing);
    }

    private void OpenMain() { popup.Hide(); Show(); WindowState = FormWindowState.Normal; Activate(); }
    private void UpdateClock()
    {
        time.Text = DateTime.UtcNow.ToString("HH:mm:ss") + " UTC   " + DateTime.Now.ToString("HH:mm:ss") + " locale";
        if (popup.Visible) popup.RefreshTime(prefs);
    }
    private void ConfigureStartup(bool enabled)
    {
        // The checkbox is set under loading so its CheckedChanged handler does not call back into
        // ConfigureStartup or Relaunch; on failure it is set back to the opposite state.
        try { Startup.Set(enabled); loading = true; startup.Checked = enabled; loading = false;
            Log(enabled ? "Avvio automatico attivato per questo utente." : "Avvio automatico disattivato."); }
        catch (Exception ex) { loading = true; startup.Checked = !enabled; loading = false; Log("Avvio automatico non aggiornato: " + ex.Message); }
    }
    private void Relaunch(string argument)
    {
        Save();
        // exitRequested is set before Close so FormClosing lets this instance end instead of
        // hiding it. If the user declines the elevation prompt, Process.Start throws and this
        // instance keeps running.
        try { Process.Start(new ProcessStartInfo(Application.ExecutablePath, argument) { UseShellExecute = true, Verb = "runas" }); exitRequested = true; Close(); }
        catch (Exception ex) { status.Text = "Autorizzazione non completata."; Log(ex.Message); }
    }
    private void Save()
    {
        if (preview || prefs == null) return;
        try { prefs.Server = server.Text.Trim(); prefs.Minutes = (int)interval.Value; prefs.Automatic = automatic.Checked; prefs.Save(); }
        catch (Exception ex) { Log("Preferenze non salvate: " + ex.Message); }
    }
    /// <summary>
    /// Run can still log after its await, so a disposed text box is skipped.
    /// </summary>
    private void Log(string value) { if (!log.IsDisposed) log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + value + Environment.NewLine); }
    private async Task Run(bool apply)
    {
        // Drops clicks and ticks that arrive while a query is in progress.
        if (busy) return;
        if (apply && !Clock.Admin) { Relaunch("--sync"); return; }
        string host = server.Text.Trim();
        // CheckHostName returns Unknown for empty or malformed input; since is restarted so the
        // ticker waits a full interval before trying again.
        if (Uri.CheckHostName(host) == UriHostNameType.Unknown)
        {
            status.Text = "Inserire un nome server NTP valido.";
            since.Restart();
            return;
        }
        busy = true; measure.Enabled = sync.Enabled = server.Enabled = false;
        status.Text = "Contatto il server NTP…"; Save();
        try
        {
            // The query runs on a pool thread so the window stays responsive, and the code after
            // await resumes on the UI thread; the form may have been closed meanwhile, hence the
            // IsDisposed check.
            Sample value = await Task.Run(() => Ntp.Query(host));
            if (IsDisposed) return;
            offset.Text = "Scarto: " + DisplayFormat.Offset(value.Offset) + "    Rete: " + value.Delay.ToString("0.0") + " ms";
            if (apply)
            {
                // The offset is in milliseconds: 45000 throws here, the catch reports the failure,
                // and the last-sync fields in prefs are left as they were.
                if (Math.Abs(value.Offset) > 30000) throw new Exception("Scarto oltre 30 secondi: correggere prima data e ora in Windows.");
                Clock.Apply(value);
                // The round-trip "o" format with the invariant culture keeps the stored timestamp
                // readable regardless of regional settings.
                prefs.LastSyncUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                prefs.LastOffset = value.Offset;
                prefs.LastServer = host;
                Save();
                status.Text = "Sincronizzato alle " + DateTime.Now.ToString("HH:mm:ss") + ". Scarto mostrato prima della correzione.";
            }
            else status.Text = "Misura completata. Scarto positivo: il PC è indietro.";
            Log((apply ? "Sincronizzato" : "Misurato") + " con " + host + ": " + DisplayFormat.Offset(value.Offset));
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
            {
                status.Text = "Operazione non riuscita. Ultima sincronizzazione conservata.";
                Log(ex.Message);
            }
        }
        finally
        {
            // since is restarted even after a failure, so the next automatic attempt waits a full
            // interval rather than retrying on every tick.
            busy = false; since.Restart();
            if (!IsDisposed) { measure.Enabled = sync.Enabled = server.Enabled = true; }
        }
    }
}
