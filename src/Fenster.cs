/*
 * Shows a fixed-size window that runs the install on a background thread and displays its status,
 * progress and outcome. When the form is first shown, Starten creates an Ablauf whose callbacks
 * marshal each message and percentage back to the UI thread with BeginInvoke. It then runs
 * Ausfuehren on a worker thread and hands any exception to Fertig. The single button acts as retry
 * after a failure and as open-or-close after success, with the fertig flag deciding which.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

class Fenster : Form
{
    static readonly Color Grund = Color.FromArgb(18, 18, 24);
    static readonly Color Akzent = Color.FromArgb(124, 92, 255);

    readonly Label titel, status, hinweis;
    readonly ProgressBar balken;
    readonly Button knopf;
    Ablauf ablauf;
    bool fertig;

    public Fenster()
    {
        Text = "OM Studios – Modpack-Installer";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // Schrift und Positionen in DIP, unabhängig vom gesetzten DPI-Modus
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        ClientSize = new Size(560, 330);
        BackColor = Grund;
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10f);
        try { Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("dradelor.ico")); } catch { }

        titel = new Label { Text = "OM Studios Modpack", Font = new Font("Segoe UI Semibold", 20f), Bounds = new Rectangle(28, 22, 500, 44) };

        status = new Label { Text = "Einen Moment …", AutoSize = false, Bounds = new Rectangle(30, 84, 500, 48) };

        balken = new ProgressBar { Bounds = new Rectangle(30, 140, 500, 18), Maximum = 100 };

        hinweis = new Label { AutoSize = false, ForeColor = Color.FromArgb(200, 200, 215), Bounds = new Rectangle(30, 172, 500, 90),
            Text = "Der Installer richtet Prism Launcher und das Modpack ein.\nDu musst nichts tun – das dauert meist unter einer Minute." };

        knopf = new Button { Text = "Bitte warten …", Enabled = false, FlatStyle = FlatStyle.Flat, BackColor = Akzent,
            ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 11f), Bounds = new Rectangle(300, 270, 230, 40) };
        knopf.FlatAppearance.BorderSize = 0;
        knopf.Click += KnopfGeklickt;

        Controls.AddRange(new Control[] { titel, status, balken, hinweis, knopf });
        // Starting on Shown rather than in the constructor means the window handle exists before
        // the worker calls BeginInvoke.
        Shown += (_, __) => Starten();
    }

    void Starten()
    {
        // Percentages are clamped to 0–100 because ProgressBar.Value throws outside
        // Minimum..Maximum.
        ablauf = new Ablauf(
            t => BeginInvoke(new Action(() => status.Text = t)),
            p => BeginInvoke(new Action(() => balken.Value = Math.Max(0, Math.Min(100, p)))));
        var faden = new Thread(() =>
        {
            Exception fehler = null;
            try { ablauf.Ausfuehren(); }
            catch (Exception e) { fehler = e; Protokoll.Schreiben("FEHLER: " + e); }
            BeginInvoke(new Action(() => Fertig(fehler)));
        });
        // A background thread, so the process can end when the window closes even if the install
        // is still running.
        faden.IsBackground = true;
        faden.Start();
    }

    void Fertig(Exception fehler)
    {
        knopf.Enabled = true;
        if (fehler != null)
        {
            status.Text = "Das hat leider nicht geklappt.";
            hinweis.Text = fehler.Message + "\n\nDetails: " + Protokoll.Datei;
            knopf.Text = "Nochmal versuchen";
            return;
        }
        fertig = true;
        status.Text = "Fertig! Prism Launcher und „" + ablauf.InstanzName + "“ sind bereit.";
        hinweis.Text = "So geht es weiter:\n1. Prism öffnet sich – mit deinem Microsoft-Konto anmelden.\n2. „" + ablauf.InstanzName + "“ anklicken und auf „Starten“ drücken.\nSpäter reicht ein Doppelklick auf „OM Studios Minecraft“ auf dem Desktop.";
        // With /ohne-start, the button only closes the window.
        knopf.Text = Programm.OhneStart ? "Schließen" : "Prism öffnen";
    }

    void KnopfGeklickt(object sender, EventArgs e)
    {
        // Retry resets the UI and starts a fresh Ablauf. Work already done, such as an installed
        // launcher or unpacked instance, is found again and kept.
        if (!fertig) { knopf.Enabled = false; knopf.Text = "Bitte warten …"; hinweis.Text = ""; balken.Value = 0; Starten(); return; }
        if (!Programm.OhneStart)
        {
            try { ablauf.PrismOeffnen(); }
            catch (Exception ex) { MessageBox.Show(this, "Prism ließ sich nicht öffnen: " + ex.Message, Text); return; }
        }
        Close();
    }
}
