/*
 * Entry point for the installer. It enables TLS 1.3 and 1.2, falling back to 1.2 alone when the
 * runtime rejects 1.3. It then reads the switches and either runs the install without a window or
 * opens the installer form. Protokoll appends timestamped lines to a log file in the temp folder.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;

static class Programm
{
    public static bool OhneStart;

    [STAThread]
    static int Main(string[] args)
    {
        // Downloads von GitHub und aus dem DradeLor-Paket brauchen TLS 1.2
        try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls13 | SecurityProtocolType.Tls12; } catch (NotSupportedException) { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
        // Switches match case-insensitively anywhere in the argument list, and unknown ones are
        // ignored.
        bool still = false;
        foreach (string a in args)
        {
            if (a.Equals("/still", StringComparison.OrdinalIgnoreCase)) still = true;
            if (a.Equals("/ohne-start", StringComparison.OrdinalIgnoreCase)) OhneStart = true;
        }
        // /still sends messages to the console, ignores progress, and returns exit code 1 on any
        // failure.
        if (still)
        {
            var ab = new Ablauf(t => Console.WriteLine(t), p => { });
            try { ab.Ausfuehren(); if (!OhneStart) ab.PrismOeffnen(); return 0; }
            catch (Exception e) { Console.WriteLine("FEHLER: " + e.Message); Protokoll.Schreiben("FEHLER: " + e); return 1; }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Fenster());
        return 0;
    }
}

/// <summary>
/// Shared by all classes; Fenster shows this log path in its error text.
/// </summary>
static class Protokoll
{
    public static readonly string Datei = Path.Combine(Path.GetTempPath(), "DradeLor-Installer.log");
    public static void Schreiben(string zeile)
    {
        // Logging errors are swallowed, so an unwritable log never interrupts the install.
        try { File.AppendAllText(Datei, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + zeile + Environment.NewLine, System.Text.Encoding.UTF8); } catch { }
    }
}
