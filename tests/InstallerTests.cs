/*
 * Runs the installer assembly as a separate mono process against a per-test home folder and a
 * local HTTP server, then checks its exit code, console output and the files it wrote into the
 * launcher data folder. A class fixture starts one python3 http.server that all tests in the class
 * share. Each test constructor builds its own subfolder under the server root, holding a home
 * folder, a program folder with prismlauncher.exe and a web tree laid out by host name and path,
 * which is reached through DRADELOR_QUELLE. One test drives the window class in-process with a
 * WinForms timer instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Download-Server für alle Tests: python3 -m http.server auf 127.0.0.1 über einem Temp-Ordner, je Test ein Unterordner
public class Server : IDisposable
{
    /// <summary>
    /// The Guid in "N" format gives 32 hex digits without hyphens, so each fixture gets its own
    /// root. This root is the server's document root and is deleted recursively in Dispose.
    /// </summary>
    public readonly string Wurzel = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "DradeLor-Tests-" + Guid.NewGuid().ToString("N"))).FullName;
    public readonly int Port;
    readonly Process python;

    public Server()
    {
        // Binding to port 0 lets the OS pick a free loopback port. The listener is stopped again
        // so python can bind that port.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        // exec replaces the shell with python under the same process id, so Kill in Dispose ends
        // python itself and not just sh.
        python = Process.Start(new ProcessStartInfo("/bin/sh", "-c 'exec python3 -m http.server " + Port + " --bind 127.0.0.1 --directory \"" + Wurzel + "\" >/dev/null 2>&1'") { UseShellExecute = false });
        // Polls until a TCP connect succeeds. After 101 failed tries with 100 ms sleeps (about ten
        // seconds), the SocketException is rethrown and the fixture fails.
        for (int i = 0; ; i++)
        {
            try { new TcpClient("127.0.0.1", Port).Close(); return; }
            catch (SocketException) { if (i > 100) throw; Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// Runs once after all tests of the class and removes every test's subfolder along with the
    /// root.
    /// </summary>
    public void Dispose() { python.Kill(); Directory.Delete(Wurzel, true); }
}

/// <summary>
/// xUnit creates one Server for the class but a new instance of this class per test, so all fields
/// below are per test.
/// </summary>
public class InstallerTests : IClassFixture<Server>
{
    /// <summary>
    /// Default instance.cfg. Tests recognise an installed copy by the text "om-update.ps1 voll".
    /// </summary>
    const string Cfg = "[General]\nname=DradeLor\nPreLaunchCommand=powershell -File $INST_MC_DIR/om-update.ps1 voll\n";
    readonly string ordner, home, prism, web, quelle, daten;

    // Je Test: eigenes HOME mit dem Prism-Stand-in (wie vom Prism-Setup eingetragen), eigener Download-Baum wie in stubs/
    public InstallerTests(Server server)
    {
        string id = Guid.NewGuid().ToString("N");
        ordner = Path.Combine(server.Wurzel, id);
        home = Directory.CreateDirectory(Path.Combine(ordner, "home")).FullName;
        prism = Directory.CreateDirectory(Path.Combine(ordner, "prism")).FullName;
        web = Path.Combine(ordner, "web");
        quelle = "http://127.0.0.1:" + server.Port + "/" + id + "/web";
        // Data folder the tests expect when no environment variable, UserData folder or
        // portable.txt points elsewhere.
        daten = Path.Combine(home, ".config", "PrismLauncher");
        // Climbs four levels from the test binary folder to reach stubs/prismlauncher.exe.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/prismlauncher.exe"), Path.Combine(prism, "prismlauncher.exe"));
        // Written in a child process that has the same HOME, so it lands in the per-home registry
        // the installer reads. Deleting home/.mono removes the value again.
        Ausfuehren("csharp", "-e 'Microsoft.Win32.Registry.SetValue(@\"HKEY_CURRENT_USER\\Software\\PrismLauncher\", \"InstallDir\", \"" + prism + "\");'");
        Paket(Cfg);
        Uebersetzung(null);
    }

    /// <summary>
    /// Always writes the three fixed entries. zusatz adds a fourth entry with content "x", and null
    /// skips it. File.Create overwrites any earlier archive, so a test can rebuild the package.
    /// </summary>
    void Paket(string cfg, string zusatz = null)
    {
        string zip = Path.Combine(web, "modpack-downloads.example/downloads/dradelor-voll-prism.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(zip));
        using (var z = new ZipArchive(File.Create(zip), ZipArchiveMode.Create))
            foreach (string[] e in new[] { new[] { "instance.cfg", cfg }, new[] { ".minecraft/om-update.ps1", "# Update" }, new[] { "dradelor.png", "png" }, new[] { zusatz, "x" } })
                if (e[0] != null) using (var w = new StreamWriter(z.CreateEntry(e[0]).Open())) w.Write(e[1]);
    }

    /// <summary>
    /// The index declares size 2, matching the two bytes of "qm". Passing a sha1 replaces the
    /// computed hash, which lets a test supply a mismatch.
    /// </summary>
    void Uebersetzung(string sha1)
    {
        string i18n = Directory.CreateDirectory(Path.Combine(web, "i18n.prismlauncher.org")).FullName;
        byte[] qm = Encoding.ASCII.GetBytes("qm");
        File.WriteAllBytes(Path.Combine(i18n, "mmc_de.qm"), qm);
        // BitConverter yields "AB-CD-…", so hyphens are removed and the result is lowercased to 40
        // hex characters.
        using (var sha = SHA1.Create()) sha1 = sha1 ?? BitConverter.ToString(sha.ComputeHash(qm)).Replace("-", "").ToLowerInvariant();
        File.WriteAllText(Path.Combine(i18n, "index_v2.json"), "{\"file_type\": \"MMC-TRANSLATION-INDEX\", \"version\": 2, \"languages\": {\"de\": {\"file\": \"mmc_de.qm\", \"sha1\": \"" + sha1 + "\", \"size\": 2}}}");
    }

    (int code, string aus) Ausfuehren(string programm, string argumente, params string[] umgebung)
    {
        // Only stdout is redirected. It is read to the end before WaitForExit so a full pipe
        // cannot stall the child.
        var psi = new ProcessStartInfo(programm, argumente) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        psi.EnvironmentVariables["HOME"] = home;
        psi.EnvironmentVariables["LANG"] = "C.UTF-8";
        psi.EnvironmentVariables["DRADELOR_QUELLE"] = quelle;
        // umgebung holds name/value pairs. Because these are applied after the defaults, passing
        // "LANG", "de_DE.UTF-8" overrides C.UTF-8.
        for (int i = 0; i < umgebung.Length; i += 2) psi.EnvironmentVariables[umgebung[i]] = umgebung[i + 1];
        using (var p = Process.Start(psi)) { string aus = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return (p.ExitCode, aus); }
    }

    (int code, string aus) Installer(string argumente, params string[] umgebung)
    {
        // The installer is the assembly that contains Ablauf. Its path is quoted in case it
        // contains spaces.
        return Ausfuehren("mono", "\"" + typeof(Ablauf).Assembly.Location + "\" " + argumente, umgebung);
    }

    bool PrismGestartet()
    {
        // Waits up to 50 × 100 ms for gestartet.log in the program folder, which the tests treat
        // as the sign of a launch.
        for (int i = 0; i < 50 && !File.Exists(Path.Combine(prism, "gestartet.log")); i++) Thread.Sleep(100);
        return File.Exists(Path.Combine(prism, "gestartet.log"));
    }

    static string Lesen(params string[] teile) { return File.ReadAllText(Path.Combine(teile)); }

    [Fact]
    public void KonsoleInstalliertUndStartetPrismBeimZweitenMal()
    {
        // /ohne-start must leave everything installed but must not launch.
        var r = Installer("/still /ohne-start", "LANG", "de_DE.UTF-8");
        Assert.Equal(0, r.code);
        Assert.Contains("om-update.ps1 voll", Lesen(daten, "instances", "dradelor-voll", "instance.cfg"));
        Assert.True(File.Exists(Path.Combine(daten, "icons", "dradelor.png")));
        Assert.True(File.Exists(Path.Combine(daten, "translations", "mmc_de.qm")));
        string cfg = Lesen(daten, "prismlauncher.cfg");
        // The expected cfg lines end in CRLF.
        Assert.Contains("Language=de\r\n", cfg);
        Assert.Contains("SelectedInstance=dradelor-voll\r\n", cfg);
        Assert.False(PrismGestartet());

        // The second run must reuse the instance, leave prismlauncher.cfg byte-identical and
        // launch this time.
        r = Installer("/still", "LANG", "de_DE.UTF-8");
        Assert.Equal(0, r.code);
        Assert.Contains("ist schon in Prism", r.aus);
        Assert.Single(Directory.GetDirectories(Path.Combine(daten, "instances")));
        Assert.Equal(cfg, Lesen(daten, "prismlauncher.cfg"));
        Assert.True(PrismGestartet());
    }

    // Fenster im Testprozess: Knopf abwarten, Texte merken, dann klicken oder schließen
    static string[] Fensterlauf(bool klicken)
    {
        // Controls are used by index: 1 and 3 hold the texts and 4 is the button. The timer ticks
        // on the UI thread inside Application.Run and waits until the button is enabled, so a
        // button that never enables keeps Run from returning.
        var f = new Fenster();
        string[] texte = null;
        var uhr = new System.Windows.Forms.Timer { Interval = 100 };
        uhr.Tick += (_, __) =>
        {
            if (!f.Controls[4].Enabled) return;
            uhr.Stop();
            texte = new[] { f.Controls[1].Text, f.Controls[3].Text, f.Controls[4].Text };
            if (klicken) ((Button)f.Controls[4]).PerformClick(); else f.Close();
        };
        uhr.Start();
        Application.Run(f);
        return texte;
    }

    [Fact]
    public void FensterEndetMitFertigOderMitNochmalVersuchen()
    {
        // The window runs in this process, so the settings go on the test process itself and are
        // cleared in finally.
        Environment.SetEnvironmentVariable("DRADELOR_QUELLE", quelle);
        Environment.SetEnvironmentVariable("PRISMLAUNCHER_DATA_DIR", Path.Combine(ordner, "daten"));
        try
        {
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\PrismLauncher", "InstallDir", prism);
            string[] t = Fensterlauf(true);
            Assert.StartsWith("Fertig!", t[0]);
            Assert.Equal("Prism öffnen", t[2]);
            Assert.True(PrismGestartet());

            Registry.CurrentUser.DeleteSubKeyTree(@"Software\PrismLauncher");
            // With no registry entry and an x86 architecture, the window must end on the failure
            // path, naming 64-bit Windows and the log file.
            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", "x86");
            t = Fensterlauf(false);
            Assert.Equal("Nochmal versuchen", t[2]);
            Assert.Contains("64-Bit-Windows", t[1]);
            Assert.Contains(Protokoll.Datei, t[1]);
        }
        finally
        {
            foreach (string v in new[] { "DRADELOR_QUELLE", "PRISMLAUNCHER_DATA_DIR", "PROCESSOR_ARCHITECTURE" }) Environment.SetEnvironmentVariable(v, null);
            // false suppresses the exception if the key is already gone.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\PrismLauncher", false);
        }
    }

    [Fact]
    public void UnvollstaendigesOderBoesesPaketHinterlaesstNichts()
    {
        // A cfg without the expected PreLaunchCommand must give exit code 1 and leave neither an
        // instance nor the extraction folder.
        Paket("[General]\nname=Fremd\n");
        var r = Installer("/still /ohne-start");
        Assert.Equal(1, r.code);
        Assert.Contains("unvollständig", r.aus);
        Assert.Empty(Directory.GetDirectories(Path.Combine(daten, "instances")));
        Assert.False(Directory.Exists(Path.Combine(daten, ".dradelor-entpacken")));

        // The entry "../x" points outside the target, and no file may appear beside the instances.
        Paket(Cfg, "../x");
        r = Installer("/still /ohne-start");
        Assert.Equal(1, r.code);
        Assert.Contains("Ungültiger Pfad", r.aus);
        Assert.False(File.Exists(Path.Combine(daten, "x")));
    }

    [Fact]
    public void FremdeInstanzBleibtUnberuehrt()
    {
        // A folder with the same name but foreign content stays untouched, and the new instance
        // gets the "-2" suffix.
        string fremd = Directory.CreateDirectory(Path.Combine(daten, "instances", "dradelor-voll")).FullName;
        File.WriteAllText(Path.Combine(fremd, "instance.cfg"), "name=Fremd\nPreLaunchCommand=echo\n");
        Assert.Equal(0, Installer("/still /ohne-start").code);
        Assert.Single(Directory.GetFileSystemEntries(fremd));
        Assert.Equal("name=Fremd\nPreLaunchCommand=echo\n", Lesen(fremd, "instance.cfg"));
        Assert.True(File.Exists(Path.Combine(daten, "instances", "dradelor-voll-2", ".minecraft", "om-update.ps1")));
        Assert.Contains("SelectedInstance=dradelor-voll-2\r\n", Lesen(daten, "prismlauncher.cfg"));
    }

    [Fact]
    public void OhnePrismBrauchtEs64BitUndDiePassendePruefsumme()
    {
        // Removes the registry value from the constructor, so the installer sees no Prism
        // installed.
        Directory.Delete(Path.Combine(home, ".mono"), true);
        var r = Installer("/still /ohne-start", "PROCESSOR_ARCHITECTURE", "x86");
        Assert.Equal(1, r.code);
        Assert.Contains("64-Bit-Windows", r.aus);

        string setup = Path.Combine(web, PrismFassung.UrlX64.Substring("https://".Length));
        Directory.CreateDirectory(Path.GetDirectoryName(setup));
        File.WriteAllText(setup, "kein Prism");
        r = Installer("/still /ohne-start", "PROCESSOR_ARCHITECTURE", "AMD64");
        Assert.Equal(1, r.code);
        Assert.Contains("Prüfsumme von Prism stimmt nicht", r.aus);
    }

    [Fact]
    public void DatenordnerNachPrismsReihenfolge()
    {
        // The environment variable wins over the UserData folder, which in turn wins over
        // portable.txt in the following run.
        Directory.CreateDirectory(Path.Combine(prism, "UserData"));
        File.WriteAllText(Path.Combine(prism, "portable.txt"), "");
        string eigen = Path.Combine(ordner, "eigen");
        Assert.Equal(0, Installer("/still /ohne-start", "PRISMLAUNCHER_DATA_DIR", eigen).code);
        Assert.True(Directory.Exists(Path.Combine(eigen, "instances", "dradelor-voll")));

        Assert.Equal(0, Installer("/still /ohne-start").code);
        Assert.True(Directory.Exists(Path.Combine(prism, "UserData", "instances", "dradelor-voll")));

        // portable.txt: Daten neben prismlauncher.exe; ein vorhandenes InstanceDir gilt und die cfg bleibt
        Directory.Delete(Path.Combine(prism, "UserData"), true);
        File.WriteAllText(Path.Combine(prism, "prismlauncher.cfg"), "[General]\nInstanceDir=meine\n");
        Assert.Equal(0, Installer("/still /ohne-start").code);
        Assert.True(Directory.Exists(Path.Combine(prism, "meine", "dradelor-voll")));
        Assert.Equal("[General]\nInstanceDir=meine\n", Lesen(prism, "prismlauncher.cfg"));
        Assert.False(Directory.Exists(daten));
    }

    [Fact]
    public void FalscheUebersetzungWirdNichtGespeichert()
    {
        // Forty zeros cannot match the hash, so the translation is not saved but the language is
        // still set and the exit code stays 0.
        Uebersetzung(new string('0', 40));
        Assert.Equal(0, Installer("/still /ohne-start", "LANG", "de_DE.UTF-8").code);
        Assert.False(File.Exists(Path.Combine(daten, "translations", "mmc_de.qm")));
        Assert.Contains("Language=de\r\n", Lesen(daten, "prismlauncher.cfg"));
    }
}
