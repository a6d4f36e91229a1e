/*
 * Shows an always-on-top popup with the current local and UTC time and the last clock sync details
 * taken from a Preferences object, placed next to a given screen point. Callers use OpenAt, which
 * refreshes the text before showing. The popup hides instead of closing when it loses focus, when
 * the user closes it, or when its button calls the supplied open callback.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

internal static class Artwork
{
    public static Icon ClockSync()
    {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ClockSyncIcon"))
        using (Icon source = new Icon(s, new Size(32, 32))) return (Icon)source.Clone();
    }
}

internal static class DisplayFormat
{
    public static string Offset(double milliseconds)
    {
        // This converts milliseconds to seconds and always shows a sign. The third format section
        // makes zero show as +0.00000000, so 1234.5 gives "+1.23450000 s".
        return (milliseconds / 1000.0).ToString("+0.00000000;-0.00000000;+0.00000000", CultureInfo.InvariantCulture) + " s";
    }
}

internal class ClockPopup : Form
{
    private Label clock, detail;

    public ClockPopup(Action open)
    {
        Text = "PRITENOR CLUB Clock Sync";
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        ShowInTaskbar = false;
        TopMost = true;
        ClientSize = new Size(430, 245);
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.FromArgb(245, 247, 250);
        Controls.Add(new Label { Text = "PRITENOR CLUB Clock Sync", AutoSize = true, Location = new Point(16, 12) });
        clock = new Label(); clock.SetBounds(16, 40, 398, 56); clock.Font = new Font("Consolas", 16F, FontStyle.Bold); Controls.Add(clock);
        detail = new Label(); detail.SetBounds(16, 104, 398, 88); Controls.Add(detail);
        Button b = new Button { Text = "Apri impostazioni" }; b.SetBounds(16, 202, 170, 30); b.Click += (s, e) => { Hide(); open(); }; Controls.Add(b);
        Deactivate += (s, e) => Hide();
        // Only user closes are cancelled, so the same form can be shown again; other close reasons
        // still close it.
        FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
    }

    public void RefreshTime(Preferences p)
    {
        clock.Text = DateTime.Now.ToString("HH:mm:ss") + " locale\n" + DateTime.UtcNow.ToString("HH:mm:ss") + " UTC";
        DateTime last;
        // RoundtripKind keeps a UTC "Z" stamp as UTC, so ToLocalTime converts it correctly. A null
        // or unparseable value shows the no-sync text.
        detail.Text = DateTime.TryParse(p.LastSyncUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out last)
            ? "Ultima sincronizzazione: " + last.ToLocalTime().ToString("dd/MM HH:mm:ss") + "\nScarto prima della correzione: " + DisplayFormat.Offset(p.LastOffset) + "\nServer: " + p.LastServer
            : "Nessuna sincronizzazione effettuata.\nLa misura dello scarto non modifica l'ora.";
    }

    public void OpenAt(Point point, Preferences p)
    {
        RefreshTime(p);
        Rectangle wa = Screen.FromPoint(point).WorkingArea;
        StartPosition = FormStartPosition.Manual;
        // The popup is centred on the point's X and sits 8 pixels above it, then it is clamped
        // into the working area. For example, with Width 440 on a 1920-wide area, X =
        // min(1900-220, 1480) = 1480.
        Location = new Point(Math.Max(wa.Left, Math.Min(point.X - Width / 2, wa.Right - Width)), Math.Max(wa.Top, Math.Min(point.Y - Height - 8, wa.Bottom - Height)));
        Show(); Activate();
    }
}
