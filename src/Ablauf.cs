/*
 * Installs Prism if it is missing and sets up the modpack instance in Prism's data folder. It then
 * writes first-run launcher settings and creates a desktop shortcut. Ausfuehren drives a fixed
 * sequence: find or install Prism, resolve the data and instances folders, find or unpack the
 * instance, copy its icon, seed prismlauncher.cfg, then create the shortcut. The public fields
 * PrismExe, Datenordner, InstanzId and InstanzName are filled along the way and read by later
 * steps, so the steps depend on this order. Every download goes through Laden, which retries and
 * maps byte progress onto a slice of the 0–100 range reported through the fortschritt callback.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

class Ablauf
{
    // Das DradeLor-Modpack als Instanz-Paket („Vorkonfigurierte Instanz exportieren“ in Prism)
    const string InstanzZip = "https://modpack-downloads.example/downloads/dradelor-voll-prism.zip";
    const string InstanzOrdner = "dradelor-voll";
    /// <summary>
    /// Searched case-insensitively as a substring of an instance's PreLaunchCommand. Both
    /// OmInstanzSuchen and the check after unpacking use it to recognise the modpack.
    /// </summary>
    const string Kennung = "om-update.ps1 voll"; // steht bei jedem DradeLor-Modpack im Vorstart-Befehl

    const string UA = "DradeLor-Installer/1.0 (modpack-downloads.example)";

    /// <summary>
    /// Wrapped in the constructor so that every status message is also written to the log file.
    /// </summary>
    readonly Action<string> melden;
    readonly Action<int> fortschritt;
    /// <summary>
    /// Set by Ausfuehren in order: PrismExe first, then Datenordner, then InstanzId and
    /// InstanzName. Methods further down rely on the earlier ones already being set.
    /// </summary>
    public string PrismExe, Datenordner, InstanzId, InstanzName;
    public bool PrismNeu, InstanzNeu;

    public Ablauf(Action<string> melden, Action<int> fortschritt)
    {
        // The log is written before the caller's callback runs, so the line is kept even if that
        // callback throws.
        this.melden = t => { Protokoll.Schreiben(t); melden(t); };
        this.fortschritt = fortschritt;
    }

    // === Ablauf ===

    public void Ausfuehren()
    {
        Protokoll.Schreiben("---- Start, Prism-Vorgabe " + PrismFassung.Version);
        // Progress bands: 2 at start, 5–55 for the Prism download, 70 after Prism, 72–85 for the
        // instance zip, 90 after the instance, 92–96 for the translation, and 100 at the end.
        fortschritt(2);

        // 1) Prism suchen
        melden("Suche Prism Launcher …");
        // An existing install found in any searched location is used as is, and its version is not
        // checked.
        PrismExe = PrismFinden();
        if (PrismExe != null)
        {
            melden("Prism Launcher ist schon da – bleibt, wie er ist.");
        }
        else
        {
            PrismInstallieren();
            // The install path is not derived from the setup. The same search must find the fresh
            // install, otherwise the run aborts.
            PrismExe = PrismFinden();
            if (PrismExe == null) throw new Exception("Prism Launcher wurde installiert, ist aber nicht auffindbar.");
            PrismNeu = true;
            melden("Prism Launcher " + PrismFassung.Version + " ist installiert.");
        }
        fortschritt(70);

        // 2) Prism-Datenordner und Instanz-Ordner
        Datenordner = DatenordnerFinden(Path.GetDirectoryName(PrismExe));
        Directory.CreateDirectory(Datenordner);
        string cfg = Path.Combine(Datenordner, "prismlauncher.cfg");
        // Captured before anything writes the file, so step 4 only seeds settings when the
        // launcher has no config yet. An existing cfg is left untouched.
        bool cfgNeu = !File.Exists(cfg);
        // InstanzenOrdner resolves relative folders against Datenordner, so that field must
        // already be set here.
        string instanzen = InstanzenOrdner(cfg);
        Directory.CreateDirectory(instanzen);
        Protokoll.Schreiben("Prism: " + PrismExe + " | Daten: " + Datenordner + " | Instanzen: " + instanzen);

        // 3) Das DradeLor-Modpack – fehlt es, wird es angelegt, liegt es schon da, bleibt es
        melden("Lege das Modpack an …");
        // Matching uses the pre-launch marker rather than the folder name, so a renamed copy of
        // the modpack is still found and kept.
        string vorhanden = OmInstanzSuchen(instanzen);
        if (vorhanden != null)
        {
            InstanzId = Path.GetFileName(vorhanden);
            // Falls back to the folder name when instance.cfg has no name line.
            InstanzName = CfgWert(Path.Combine(vorhanden, "instance.cfg"), "name") ?? InstanzId;
            melden("Das Modpack „" + InstanzName + "“ ist schon in Prism – bleibt, wie es ist.");
        }
        else
        {
            InstanzAnlegen(instanzen);
            InstanzNeu = true;
            melden("Modpack „" + InstanzName + "“ ist angelegt.");
        }
        // Runs for both new and existing instances; it only copies the icon when the launcher's
        // icons folder lacks it.
        SymbolEinsetzen(instanzen);
        fortschritt(90);

        // 4) Voreinstellungen: erster Start geht direkt zu unserem Modpack
        if (cfgNeu)
        {
            // Only a German UI culture switches to de; every other culture gets en_US. A failed
            // translation download is logged only, and the cfg still says de.
            string sprache = "en_US";
            if (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de")
            {
                sprache = "de";
                try { UebersetzungLaden(sprache); } catch (Exception e) { Protokoll.Schreiben("Übersetzung nicht vorab geladen: " + e.Message); }
            }
            // Written as UTF-8 without a BOM, with CRLF line ends. SelectedInstance is the folder
            // name, so the launcher preselects the modpack on first start.
            File.WriteAllText(cfg,
                "[General]\r\nLanguage=" + sprache + "\r\nApplicationTheme=system\r\nIconTheme=pe_colored\r\n" +
                "AutomaticJavaDownload=true\r\nAutomaticJavaSwitch=true\r\nUserAskedAboutAutomaticJavaDownload=true\r\n" +
                "SelectedInstance=" + InstanzId + "\r\n", new UTF8Encoding(false));
            Protokoll.Schreiben("prismlauncher.cfg vorbelegt");
        }

        // 5) Verknüpfung mit dem DradeLor-Symbol
        try { VerknuepfungAnlegen(); melden("Verknüpfung „OM Studios Minecraft“ liegt auf dem Desktop."); }
        catch (Exception e) { Protokoll.Schreiben("Verknüpfung nicht angelegt: " + e.Message); }

        // The shortcut step above only logs its failure, so a run that reaches this point counts
        // as successful.
        fortschritt(100);
        Protokoll.Schreiben("---- fertig, Prism neu=" + PrismNeu + ", Instanz neu=" + InstanzNeu);
    }

    public void PrismOeffnen()
    {
        // Uses the shell with the launcher's own folder as working directory, the same setup the
        // desktop shortcut uses.
        Process.Start(new ProcessStartInfo(PrismExe) { WorkingDirectory = Path.GetDirectoryName(PrismExe), UseShellExecute = true });
    }

    // === Prism ===

    static string PrismFinden()
    {
        // Builds candidate folders in priority order. First comes the launcher's InstallDir
        // registry value, then uninstall entries whose DisplayName contains "Prism Launcher",
        // checking the current user before the whole machine. Last come fixed per-user, scoop and
        // Program Files folders. The first folder holding prismlauncher.exe wins.
        var kandidaten = new System.Collections.Generic.List<string>();
        foreach (RegistryKey basis in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            string reg = RegLesen(basis, @"Software\PrismLauncher", "InstallDir");
            if (reg != null) kandidaten.Add(reg);
            foreach (string pfad in new[] { @"Software\Microsoft\Windows\CurrentVersion\Uninstall",
                                            @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
            using (var uninst = basis.OpenSubKey(pfad))
            {
                if (uninst == null) continue;
                foreach (string name in uninst.GetSubKeyNames())
                using (var k = uninst.OpenSubKey(name))
                {
                    if (k == null) continue;
                    string dn = k.GetValue("DisplayName") as string;
                    if (dn == null || dn.IndexOf("Prism Launcher", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    string loc = k.GetValue("InstallLocation") as string;
                    // InstallLocation may be quoted; the quotes are stripped so Path.Combine gets
                    // a plain folder.
                    if (!String.IsNullOrEmpty(loc)) kandidaten.Add(loc.Trim('"'));
                }
            }
        }
        kandidaten.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\PrismLauncher"));
        kandidaten.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), @"scoop\apps\prismlauncher\current"));
        kandidaten.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PrismLauncher"));
        kandidaten.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Prism Launcher"));
        foreach (string ordner in kandidaten)
        {
            // A malformed registry path can make Path.Combine throw; that candidate is skipped
            // instead of ending the search.
            try
            {
                string exe = Path.Combine(ordner, "prismlauncher.exe");
                if (File.Exists(exe)) return exe;
            }
            catch { }
        }
        return null;
    }

    static string RegLesen(RegistryKey wurzel, string pfad, string wert)
    {
        // Returns null when the key or value is missing or the value is not a string.
        using (var k = wurzel.OpenSubKey(pfad)) return k == null ? null : k.GetValue(wert) as string;
    }

    void PrismInstallieren()
    {
        // Ziel-Setup nach Windows-Architektur
        string arch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432");
        // PROCESSOR_ARCHITEW6432 is set only for a 32-bit process on 64-bit Windows and then names
        // the real OS architecture. For example, a 32-bit process on x64 sees x86 in
        // PROCESSOR_ARCHITECTURE but AMD64 in PROCESSOR_ARCHITEW6432.
        if (String.IsNullOrEmpty(arch)) arch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "";
        string url, sha;
        if (arch.Equals("ARM64", StringComparison.OrdinalIgnoreCase))
        {
            url = PrismFassung.UrlArm64;
            sha = PrismFassung.Sha256Arm64;
        }
        else if (arch.Equals("AMD64", StringComparison.OrdinalIgnoreCase))
        {
            url = PrismFassung.UrlX64;
            sha = PrismFassung.Sha256X64;
        }
        else
        {
            // Any other value, including x86 or an empty string, is treated as 32-bit Windows.
            throw new Exception("Dieser Rechner hat ein 32-Bit-Windows. Minecraft mit Mods braucht ein 64-Bit-Windows.");
        }
        string ziel = Path.Combine(Path.GetTempPath(), "DradeLor-Installer");
        Directory.CreateDirectory(ziel);
        // The file name is the last URL segment, for example
        // PrismLauncher-Windows-MinGW-w64-Setup-11.1.1.exe.
        string exe = Path.Combine(ziel, url.Substring(url.LastIndexOf('/') + 1));

        melden("Lade Prism Launcher " + PrismFassung.Version + " (von github.com/PrismLauncher) …");
        byte[] daten = Laden(url, 5, 55);
        string pruef = Sha256(daten);
        // The checksum is compared before anything is written, so a mismatching download never
        // reaches the temp folder.
        if (!pruef.Equals(sha, StringComparison.OrdinalIgnoreCase)) throw new Exception("Prüfsumme von Prism stimmt nicht (erwartet " + sha + ", bekommen " + pruef + "). Abbruch – bitte später erneut versuchen.");
        File.WriteAllBytes(exe, daten);
        Protokoll.Schreiben("Prism-Setup sha256 ok: " + pruef);

        melden("Installiere Prism Launcher …");
        // /S runs the setup silently. The wait is capped at 600000 ms, which is ten minutes.
        using (var p = Process.Start(new ProcessStartInfo(exe, "/S") { UseShellExecute = false, CreateNoWindow = true }))
        {
            if (!p.WaitForExit(600000)) throw new Exception("Die Prism-Installation hängt (über 10 Minuten).");
            Protokoll.Schreiben("Prism-Setup Exitcode " + p.ExitCode);
            if (p.ExitCode != 0) throw new Exception("Die Prism-Installation ist fehlgeschlagen (Code " + p.ExitCode + ").");
        }
        // A failed delete is ignored, leaving the setup file in the temp folder.
        try { File.Delete(exe); } catch { }
    }

    // Prism nutzt den UserData-Ordner im Programmverzeichnis als Datenort, wenn es ihn gibt, sonst %APPDATA%\PrismLauncher
    static string DatenordnerFinden(string installOrdner)
    {
        // The environment variable wins over everything else. A portable.txt marker makes the
        // install folder itself the data folder.
        string ausUmgebung = Environment.GetEnvironmentVariable("PRISMLAUNCHER_DATA_DIR");
        if (!String.IsNullOrEmpty(ausUmgebung)) return ausUmgebung;
        string user = Path.Combine(installOrdner, "UserData");
        if (Directory.Exists(user)) return user;
        if (File.Exists(Path.Combine(installOrdner, "portable.txt"))) return installOrdner;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrismLauncher");
    }

    string InstanzenOrdner(string cfg)
    {
        // Reads InstanceDir from the launcher config; an empty or missing value means "instances".
        // Forward slashes become backslashes. A relative value such as "instances" resolves to
        // Datenordner\instances, while an absolute path is used unchanged.
        string x = File.Exists(cfg) ? CfgWert(cfg, "InstanceDir") : null;
        if (String.IsNullOrEmpty(x)) x = "instances";
        x = x.Replace('/', Path.DirectorySeparatorChar);
        return Path.IsPathRooted(x) ? x : Path.Combine(Datenordner, x);
    }

    static string CfgWert(string datei, string schluessel)
    {
        try
        {
            // Returns the value of the first line whose text before the first '=' equals the key
            // after trimming, case-sensitively. The value is trimmed and loses surrounding quotes,
            // so name="Pack" gives Pack. Lines starting with '=' are skipped, and any read error
            // yields null, the same as a missing key.
            foreach (string z in File.ReadAllLines(datei))
            {
                int i = z.IndexOf('=');
                if (i > 0 && z.Substring(0, i).Trim() == schluessel) return z.Substring(i + 1).Trim().Trim('"');
            }
        }
        catch { }
        return null;
    }

    static string OmInstanzSuchen(string instanzen)
    {
        foreach (string ordner in Directory.GetDirectories(instanzen))
        {
            // Folders whose names start with a dot are skipped.
            if (Path.GetFileName(ordner).StartsWith(".")) continue;
            string cfg = Path.Combine(ordner, "instance.cfg");
            if (!File.Exists(cfg)) continue;
            string vorstart = CfgWert(cfg, "PreLaunchCommand");
            // The first match in directory enumeration order is returned.
            if (vorstart != null && vorstart.IndexOf(Kennung, StringComparison.OrdinalIgnoreCase) >= 0) return ordner;
        }
        return null;
    }

    void InstanzAnlegen(string instanzen)
    {
        // The zip is downloaded completely into memory. Its hash is only logged, not compared.
        byte[] daten = Laden(InstanzZip, 72, 85);
        Protokoll.Schreiben("Instanz-Zip " + daten.Length + " Bytes, sha256 " + Sha256(daten));

        // Paket frisch entpacken: Ordner „dradelor-voll“, bei Konflikt mit fremder Instanz hochzählen
        string zielname = InstanzOrdner;
        string ziel = Path.Combine(instanzen, zielname);
        int n = 2;
        // Never overwrites an existing folder. If dradelor-voll exists, it tries dradelor-voll-2,
        // then dradelor-voll-3, and so on.
        while (Directory.Exists(ziel)) { zielname = InstanzOrdner + "-" + n; ziel = Path.Combine(instanzen, zielname); n++; }

        string stage = Path.Combine(instanzen, ".dradelor-entpacken");
        if (Directory.Exists(stage)) { try { Directory.Delete(stage, true); } catch { } }
        // The pack is unpacked first into a dot-named folder inside the data folder, so a partly
        // extracted or rejected pack never appears as an instance. Any leftover from an earlier
        // run is removed first.
        string stageNormal = Path.Combine(Datenordner, ".dradelor-entpacken");
        if (Directory.Exists(stageNormal)) Directory.Delete(stageNormal, true);
        Directory.CreateDirectory(stageNormal);

        using (var ms = new MemoryStream(daten))
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Read))
        {
            // Zip-Slip abwehren: nichts darf außerhalb des Ziels landen
            string basis = Path.GetFullPath(stageNormal) + Path.DirectorySeparatorChar;
            foreach (ZipArchiveEntry e in zip.Entries)
            {
                string zielPfad = Path.GetFullPath(Path.Combine(stageNormal, e.FullName));
                // The trailing separator on basis stops a sibling such as ".dradelor-entpacken2"
                // from passing the prefix test.
                if (!zielPfad.StartsWith(basis, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Ungültiger Pfad im Instanz-Paket: " + e.FullName);
                // Entries ending in '/' are directories. Files get their parent folder created
                // first, and ExtractToFile with overwrite set to false throws on a duplicate
                // entry.
                if (e.FullName.EndsWith("/")) Directory.CreateDirectory(zielPfad);
                else { Directory.CreateDirectory(Path.GetDirectoryName(zielPfad)); e.ExtractToFile(zielPfad, false); }
            }
        }

        // Sanity: ist das Paket unser Modpack?
        string cfgSt = Path.Combine(stageNormal, "instance.cfg");
        string vorstart = File.Exists(cfgSt) ? CfgWert(cfgSt, "PreLaunchCommand") : null;
        // The pack must carry the marker in its PreLaunchCommand and contain
        // .minecraft\om-update.ps1. Otherwise the staging folder is deleted and the run aborts.
        if (vorstart == null || vorstart.IndexOf(Kennung, StringComparison.OrdinalIgnoreCase) < 0
            || !File.Exists(Path.Combine(stageNormal, ".minecraft", "om-update.ps1")))
        {
            Directory.Delete(stageNormal, true);
            throw new Exception("Das Instanz-Paket von modpack-downloads.example ist unvollständig.");
        }

        // Directory.Move throws IOException across volumes, for example when InstanceDir points to
        // another drive. In that case the folder is copied recursively and the stage is then
        // deleted.
        try { Directory.Move(stageNormal, ziel); }
        catch (IOException e) { Protokoll.Schreiben("Verschieben ging nicht (" + e.Message + "), kopiere"); Kopieren(stageNormal, ziel); Directory.Delete(stageNormal, true); }

        // InstanzId is the folder name, which is what SelectedInstance and --launch refer to.
        InstanzId = zielname;
        InstanzName = CfgWert(Path.Combine(ziel, "instance.cfg"), "name") ?? zielname;
    }

    static void Kopieren(string von, string nach)
    {
        Directory.CreateDirectory(nach);
        // Recursive copy without overwrite, so it throws if a target file already exists.
        foreach (string d in Directory.GetFiles(von)) File.Copy(d, Path.Combine(nach, Path.GetFileName(d)));
        foreach (string d in Directory.GetDirectories(von)) Kopieren(d, Path.Combine(nach, Path.GetFileName(d)));
    }

    void SymbolEinsetzen(string instanzen)
    {
        try
        {
            // Copies the pack's dradelor.png into the launcher's icons folder and leaves an
            // existing file there untouched. Errors are only logged.
            string quelle = Path.Combine(Path.Combine(instanzen, InstanzId), "dradelor.png");
            string ziel = Path.Combine(Datenordner, "icons");
            string dest = Path.Combine(ziel, "dradelor.png");
            if (File.Exists(quelle) && !File.Exists(dest)) { Directory.CreateDirectory(ziel); File.Copy(quelle, dest); }
        }
        catch (Exception e) { Protokoll.Schreiben("Symbol nicht eingesetzt: " + e.Message); }
    }

    // Übersetzung vorab laden und per sha1 aus der Indexdatei prüfen
    void UebersetzungLaden(string sprache)
    {
        // Succeeds only if the index contains MMC-TRANSLATION-INDEX and, inside the language's
        // object, a file name and a 40-digit lowercase hex sha1.
        byte[] idx = Laden("https://i18n.prismlauncher.org/index_v2.json", 92, 93);
        string text = Encoding.UTF8.GetString(idx);
        // The section match stops at the first '}', so it relies on the language object holding no
        // nested objects. A missing section leaves the groups empty, and the check below then
        // throws.
        Match abschnitt = Regex.Match(text, "\"" + sprache + "\"\\s*:\\s*\\{([^}]*)\\}");
        Match datei = Regex.Match(abschnitt.Groups[1].Value, "\"file\"\\s*:\\s*\"([0-9a-z._]+)\"");
        Match sha = Regex.Match(abschnitt.Groups[1].Value, "\"sha1\"\\s*:\\s*\"([0-9a-f]{40})\"");
        if (!text.Contains("MMC-TRANSLATION-INDEX") || !datei.Success || !sha.Success) throw new Exception("Sprache " + sprache + " nicht im Index");
        byte[] qm = Laden("https://i18n.prismlauncher.org/" + datei.Groups[1].Value, 93, 96);
        string hash;
        // Produces lowercase hex without dashes, the form the sha1 regex accepts.
        using (var sha1 = SHA1.Create()) hash = BitConverter.ToString(sha1.ComputeHash(qm)).Replace("-", "").ToLowerInvariant();
        if (hash != sha.Groups[1].Value) throw new Exception("sha1 der Übersetzung stimmt nicht");
        string ordner = Path.Combine(Datenordner, "translations");
        Directory.CreateDirectory(ordner);
        // The index and the .qm file are written only after the sha1 has matched.
        File.WriteAllBytes(Path.Combine(ordner, "index_v2.json"), idx);
        File.WriteAllBytes(Path.Combine(ordner, "mmc_" + sprache + ".qm"), qm);
        Protokoll.Schreiben("Übersetzung " + sprache + " vorab geladen, sha1 ok");
    }

    void VerknuepfungAnlegen()
    {
        // The icon is extracted from the embedded resource to the data folder on every run,
        // overwriting any older copy, because the shortcut needs a file path.
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string lnk = Path.Combine(desktop, "OM Studios Minecraft.lnk");
        string ico = Path.Combine(Datenordner, "dradelor.ico");
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("dradelor.ico"))
        using (FileStream f = File.Create(ico)) s.CopyTo(f);
        // WScript.Shell über späte Bindung (kein Compile-Zeit-Binden nötig)
        Type t = Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(t);
        // CreateShortcut only builds the object in memory; nothing reaches the desktop until Save.
        object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
        Type sct = sc.GetType();
        // The Arguments set below wrap the ID in quotes, which keeps names like dradelor-voll-2,
        // or ones with spaces, as a single argument to --launch.
        sct.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { PrismExe });
        // Instanz-ID in Anführungszeichen
        sct.InvokeMember("Arguments", BindingFlags.SetProperty, null, sc, new object[] { "--launch \"" + InstanzId + "\"" });
        sct.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(PrismExe) });
        // The suffix ",0" selects the first icon in the .ico file.
        sct.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { ico + ",0" });
        sct.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "Brirenix mit dem DradeLor-Modpack starten" });
        sct.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
    }

    // === Netz ===

    byte[] Laden(string url, int von, int bis)
    {
        // DRADELOR_QUELLE (z. B. http://127.0.0.1:8765) lenkt jeden Download um: https://HOST/PFAD wird QUELLE/HOST/PFAD
        string quelle = Environment.GetEnvironmentVariable("DRADELOR_QUELLE");
        if (!String.IsNullOrEmpty(quelle)) url = quelle.TrimEnd('/') + "/" + url.Substring(url.IndexOf("//") + 2);
        Exception letzter = null;
        // Makes up to three attempts. It waits 2 s after the first failure and 4 s after the
        // second, and not at all after the third.
        for (int versuch = 1; versuch <= 3; versuch++)
        {
            try
            {
                var anfrage = (HttpWebRequest)WebRequest.Create(url);
                anfrage.UserAgent = UA;
                anfrage.Timeout = 30000;
                anfrage.ReadWriteTimeout = 60000;
                using (var antwort = (HttpWebResponse)anfrage.GetResponse())
                using (Stream inn = antwort.GetResponseStream())
                using (var ms = new MemoryStream())
                {
                    // ContentLength is -1 when the server sends no length. In that case no
                    // progress is reported and the completeness check is skipped.
                    long gesamt = antwort.ContentLength;
                    byte[] puffer = new byte[81920];
                    int gelesen;
                    int prozent = -1;
                    while ((gelesen = inn.Read(puffer, 0, puffer.Length)) > 0)
                    {
                        ms.Write(puffer, 0, gelesen);
                        if (gesamt > 0)
                        {
                            // Maps bytes read onto the caller's band, computed in long before the
                            // cast. Example: for von 5, bis 55, with 5 MB of a 10 MB file read,
                            // the result is 5 + 50*5/10 = 30.
                            int p = von + (int)((bis - von) * ms.Length / gesamt);
                            // Only changed percentages are reported, so each value is sent at most
                            // once in a row.
                            if (p != prozent) { fortschritt(p); prozent = p; }
                        }
                    }
                    if (gesamt > 0 && ms.Length != gesamt) throw new IOException("Download unvollständig");
                    return ms.ToArray();
                }
            }
            catch (Exception e)
            {
                letzter = e;
                Protokoll.Schreiben("Download-Versuch " + versuch + " für " + url + ": " + e.Message);
                if (versuch < 3) Thread.Sleep(2000 * versuch);
            }
        }
        // letzter holds the error from the last attempt.
        throw new Exception("Download fehlgeschlagen (" + url + "): " + letzter.Message + ". Ist der Rechner online?");
    }

    static string Sha256(byte[] daten)
    {
        using (var sha = SHA256.Create())
        {
            var sb = new StringBuilder();
            // Lowercase hex with two digits per byte; the comparison with the pinned digests
            // ignores case anyway.
            foreach (byte b in sha.ComputeHash(daten)) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
