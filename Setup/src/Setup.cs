/*
 * Installs a plugin into the current Windows user's profile from a ZIP embedded in this
 * executable. Main first extracts the ZIP into a unique temp folder, and Verify checks every
 * listed file against a sealed SHA-256 list. Run then either shows SetupWindow, or, given
 * --self-test and a result path, runs a scripted install, tamper and rollback check inside a
 * throwaway folder. Install copies the verified files and writes settings.json and an add-in
 * manifest; it backs up replaced files and restores every target if any write fails. PayloadBase
 * must be set by extraction before Verify, Install or the window is used, and Main removes the
 * temp folder in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static class Setup
{
    /// <summary>
    /// These endpoints are written into settings.json as api_url; the window picks one from the
    /// --pilot switch, and the self-test installs both to check switching between them.
    /// </summary>
    public const string Production = "https://www.selector.example/gp/revit/api/v1";
    public const string Pilot = "https://staging.selector.example/gp/revit/api/v1";
    /// <summary>
    /// The bestanden.sha256 list must hash to exactly this value, in the lowercase hex form Hash
    /// produces, before any of its lines are trusted.
    /// </summary>
    private const string ExpectedPayloadHash = PayloadSeal.Hash;
    /// <summary>
    /// This is null until OpenEmbeddedPayload runs, so Payload, Verify, Install and the window all
    /// depend on Main extracting first.
    /// </summary>
    private static string PayloadBase;
    /// <summary>
    /// It is kept separately so CloseEmbeddedPayload knows what to delete even when extraction
    /// fails partway.
    /// </summary>
    private static string TemporaryPayload;
    private static string Payload { get { return Path.Combine(PayloadBase, "bestanden"); } }

    /// <summary>
    /// A fixed-size dialog that builds all its controls in the constructor and runs Install for the
    /// current user when the install button is clicked; the pilot flag changes only the endpoint
    /// and one information label.
    /// </summary>
    sealed class SetupWindow : Form
    {
        readonly bool pilot;
        Label result;
        Button install;

        /// <summary>
        /// Reads the file into memory and copies the decoded image into a new Bitmap, so the result
        /// needs neither the stream, which Image.FromStream keeps using, nor an open handle on the
        /// temp file that is deleted later.
        /// </summary>
        static Image Logo(string file)
        {
            using (var stream = new MemoryStream(File.ReadAllBytes(file)))
            using (var image = Image.FromStream(stream))
                return new Bitmap(image);
        }

        public SetupWindow(bool test)
        {
            pilot = test;
            Text = "GP Technics - Revit-installatie";
            ClientSize = new Size(620, 440);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 10F);
            // The assets come from the extracted payload, so a missing icon or logo makes the
            // constructor throw, and Main then shows the message.
            var media = Path.Combine(Payload, "assets");
            Icon = new Icon(Path.Combine(media, "gp-technics.ico"));
            var logo = new PictureBox { Image = Logo(Path.Combine(media, "gp-technics-logo.png")), SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(28, 24, 110, 66) };
            Controls.Add(logo);
            // The logo Bitmap is created by this form, so the form disposes it on close.
            FormClosed += delegate(object sender, FormClosedEventArgs e) { logo.Image.Dispose(); };
            Controls.Add(new Label { Text = "Kanaalbatterij Selector", Font = new Font("Segoe UI", 19F, FontStyle.Bold), ForeColor = Color.FromArgb(12, 55, 86), AutoSize = true, Location = new Point(160, 31) });
            Controls.Add(new Label { Text = "Revit 2027  |  versie 1.3.5", AutoSize = true, Location = new Point(163, 69) });
            Controls.Add(new Label { Text = "Sluit Revit en kies Installeren. De plugin wordt voor uw Windows-account geïnstalleerd. Administratorrechten zijn niet nodig.", Bounds = new Rectangle(30, 120, 555, 58) });
            Controls.Add(new Label { Text = "Uitgever: GP Technics Luchtbehandeling B.V.\nAutomatische verbinding - geen gebruikersaccount nodig.", Bounds = new Rectangle(30, 190, 555, 58) });
            Controls.Add(new Label { Text = pilot ? "Verbinding met de GP Technics-testomgeving." : "Online selectie en berekening via selector.example.\nBeschikbare modellen worden gecontroleerd voordat ze in uw project worden geplaatst.", Bounds = new Rectangle(30, 260, 555, 70), ForeColor = Color.FromArgb(12, 55, 86) });
            result = new Label { Bounds = new Rectangle(30, 340, 555, 43), ForeColor = Color.FromArgb(12, 55, 86) };
            Controls.Add(result);
            install = new Button { Text = "Installeren", Bounds = new Rectangle(360, 393, 125, 32), BackColor = Color.FromArgb(0, 99, 170), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            install.Click += delegate(object sender, EventArgs e)
            {
                try
                {
                    // The install targets the real LocalApplicationData and ApplicationData
                    // folders with fixture off, so a running host process blocks it; any exception
                    // message appears in the result label and the window stays open.
                    Setup.Install(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), pilot ? Pilot : Production, false, false);
                    result.Text = "Geïnstalleerd. Start Revit en kies Add-Ins > GP Technics > Selecteer batterij.";
                    // Disabling the button stops a second click from running another install and
                    // backup set.
                    install.Enabled = false;
                }
                catch (Exception ex) { result.Text = ex.Message; }
            };
            Controls.Add(install);
            var close = new Button { Text = "Sluiten", Bounds = new Rectangle(492, 393, 96, 32) };
            close.Click += delegate(object sender, EventArgs e) { Close(); };
            Controls.Add(close);
        }
    }

    /// <summary>
    /// Only bestanden.sha256 and entries under bestanden/ are accepted: at most 128 entries, each
    /// up to 25 MiB and 128 MiB together by declared size, with every destination resolving inside
    /// the folder. For example, bestanden/../../x resolves outside the prefix and is refused. Any
    /// violation throws, and CloseEmbeddedPayload cleans up.
    /// </summary>
    private static void OpenEmbeddedPayload()
    {
        using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("CalroRo.Payload.zip"))
        {
            if (stream == null) throw new InvalidOperationException("Het installatiebestand is onvolledig. Download het opnieuw.");
            TemporaryPayload = Path.Combine(Path.GetTempPath(), "CalroRo-Setup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(TemporaryPayload);
            // Both fields are set before extraction, so cleanup works after a partial failure and
            // Payload resolves for Verify.
            PayloadBase = TemporaryPayload;
            // The trailing separator stops a sibling folder whose name merely starts with the same
            // text from passing the containment check.
            var prefix = Path.GetFullPath(TemporaryPayload) + Path.DirectorySeparatorChar;
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                if (archive.Entries.Count > 128) throw new InvalidOperationException("Ongeldige ingebouwde bestandslijst.");
                long total = 0;
                foreach (var entry in archive.Entries)
                {
                    var relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    if (relative != "bestanden.sha256" && !relative.StartsWith("bestanden" + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                        throw new InvalidOperationException("Ongeldig ingebouwd bestand.");
                    var destination = Path.GetFullPath(Path.Combine(TemporaryPayload, relative));
                    // Because of short-circuiting, total grows only for entries that passed the
                    // path and per-entry size checks.
                    if (!destination.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || entry.Length > 25L * 1024L * 1024L || (total += entry.Length) > 128L * 1024L * 1024L)
                        throw new InvalidOperationException("Ongeldig ingebouwd bestandspad of bestandsgrootte.");
                    // Entries with an empty Name are directory records.
                    if (entry.Name.Length == 0) Directory.CreateDirectory(destination);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        // CreateNew throws if the file already exists, so two entries that map to
                        // one path fail instead of overwriting each other.
                        using (var source = entry.Open())
                        using (var output = new FileStream(destination, FileMode.CreateNew)) source.CopyTo(output);
                    }
                }
            }
            // The freshly extracted files are verified before anything else can use them.
            Verify();
        }
    }

    /// <summary>
    /// Deletes the extraction folder recursively, but only when it lies directly in the temp path
    /// with the setup prefix; IO and permission errors are ignored so a locked file does not turn a
    /// finished run into a failure.
    /// </summary>
    private static void CloseEmbeddedPayload()
    {
        if (TemporaryPayload == null) return;
        var full = Path.GetFullPath(TemporaryPayload);
        var temp = Path.GetFullPath(Path.GetTempPath());
        if (!temp.EndsWith(Path.DirectorySeparatorChar.ToString())) temp += Path.DirectorySeparatorChar;
        if (!full.StartsWith(temp + "CalroRo-Setup-", StringComparison.OrdinalIgnoreCase)) return;
        try { Directory.Delete(full, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The 32 hash bytes become 64 lowercase characters once BitConverter's dashes are removed,
    /// which is the form used in the list and the seal.
    /// </summary>
    static string Hash(string f) { using (var s = SHA256.Create()) using (var x = File.OpenRead(f)) return BitConverter.ToString(s.ComputeHash(x)).Replace("-", "").ToLowerInvariant(); }

    /// <summary>
    /// Checks the seal, then reads each line as a 64-character hash plus a relative path under
    /// bestanden. Each path must stay inside that folder, be unique ignoring case, exist and match
    /// its hash. Returns a map from relative path to full path, which Install uses as its copy
    /// list.
    /// </summary>
    public static Dictionary<string, string> Verify()
    {
        var list = Path.Combine(Setup.PayloadBase, "bestanden.sha256");
        VerifySeal(list);
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in File.ReadAllLines(list))
        {
            var parts = line.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2 || parts[0].Length != 64) throw new Exception("Ongeldige bestandslijst. Pak de volledige download opnieuw uit.");
            var rel = parts[1].Replace('/', Path.DirectorySeparatorChar);
            var full = Path.GetFullPath(Path.Combine(Payload, rel));
            // A false result from TryAddCompat means a duplicate relative path, which is rejected
            // like a path that escapes the folder.
            if (!full.StartsWith(Path.GetFullPath(Payload) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !map.TryAddCompat(rel, full)) throw new Exception("Ongeldige bestandsnaam.");
            // The comparison is ordinal, so the listed hash must be lowercase to match Hash.
            if (!File.Exists(full) || Hash(full) != parts[0]) throw new Exception("Bestand ontbreekt of is veranderd: " + rel + ". Download het pakket opnieuw.");
        }
        // Besides the two required files, the list must name at least 13 files in total.
        if (!map.ContainsKey("CalroRo.RevitSelector.dll") || !map.ContainsKey("GP-Instance-Parameters.txt") || map.Count < 13) throw new Exception("Het installatiepakket is onvolledig.");
        return map;
    }

    static void VerifySeal(string file)
    {
        if (Hash(file) != ExpectedPayloadHash) throw new Exception("De bestandslijst is gewijzigd. Download het volledige originele pakket opnieuw.");
    }

    /// <summary>
    /// Works like Add but reports a duplicate key by returning false instead of throwing.
    /// </summary>
    static bool TryAddCompat(this Dictionary<string, string> d, string key, string value)
    {
        if (d.ContainsKey(key)) return false;
        d.Add(key, value);
        return true;
    }

    /// <summary>
    /// Stages each target path with its new bytes and snapshots each target's current contents,
    /// using null when the file is absent. It then writes the targets one by one, with a backup and
    /// a read-back check. fixture skips the running-process check, and injectedFailure throws after
    /// the parameters file is written. On any exception each target is restored, or deleted if it
    /// was new, and the exception is rethrown.
    /// </summary>
    public static void Install(string local, string roaming, string api, bool fixture, bool injectedFailure)
    {
        if (!fixture && Process.GetProcessesByName("Revit").Length > 0) throw new Exception("Sluit Revit eerst. Het geopende project wordt niet gewijzigd.");
        var verified = Verify();
        var writes = new Dictionary<string, byte[]>();
        var bin = Path.Combine(local, "CalroRo", "Revit", "bin");
        // Relative paths keep their subfolders under bin.
        foreach (var item in verified) writes.Add(Path.Combine(bin, item.Key), File.ReadAllBytes(item.Value));
        var support = Path.GetDirectoryName(bin);
        var family = Path.Combine(support, "families");
        // Backslashes are escaped before quotes, so the backslashes added for quotes are not
        // doubled again; for example, C:\Users becomes C:\\Users in the JSON text.
        Func<string, string> escape = s => s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        writes.Add(Path.Combine(support, "settings.json"), Encoding.UTF8.GetBytes("{\"api_url\":\"" + escape(api) + "\",\"connection_mode\":\"automatic_installation\",\"family_cache\":\"" + escape(family) + "\"}"));
        // SecurityElement.Escape keeps the assembly path valid XML text; for example, an & in a
        // user folder name becomes &amp;.
        var addin = "<?xml version=\"1.0\" encoding=\"utf-8\"?><RevitAddIns><AddIn Type=\"Application\"><Name>GP Technics Duct Selector</Name><Assembly>" + SecurityElement.Escape(Path.Combine(bin, "CalroRo.RevitSelector.dll")) + "</Assembly><AddInId>74a30995-32ef-40da-91a0-c26e0ec4d328</AddInId><FullClassName>CalroRo.RevitSelector.App</FullClassName><VendorId>GARLALIO</VendorId><VendorDescription>GP Technics Luchtbehandeling B.V.</VendorDescription></AddIn></RevitAddIns>";
        writes.Add(Path.Combine(roaming, "Autodesk", "Revit", "Addins", "2027", "CalroRoSelector.addin"), Encoding.UTF8.GetBytes(addin));
        // A UTC timestamp plus eight GUID hex characters keeps the backup folders of repeated
        // installs apart.
        var backup = Path.Combine(support, "installatie-backups", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        var before = new Dictionary<string, byte[]>();
        // All snapshots are taken before the first write, so rollback restores the contents from
        // before the install, not partly updated ones.
        foreach (var path in writes.Keys) before.Add(path, File.Exists(path) ? File.ReadAllBytes(path) : null);
        Directory.CreateDirectory(backup);
        int n = 0;
        try
        {
            foreach (var w in writes)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(w.Key));
                // Only existing files are backed up; n prefixes the names, so two targets with the
                // same file name become 0-name and 1-name instead of colliding.
                if (before[w.Key] != null) File.WriteAllBytes(Path.Combine(backup, (n++) + "-" + Path.GetFileName(w.Key)), before[w.Key]);
                File.WriteAllBytes(w.Key, w.Value);
                // Reading the file back catches a write that produced different bytes without
                // throwing.
                if (!File.ReadAllBytes(w.Key).SequenceEqual(w.Value)) throw new Exception("Het gekopieerde bestand kon niet worden gecontroleerd.");
                if (injectedFailure && w.Key.EndsWith("GP-Instance-Parameters.txt")) throw new IOException("Test van herstel na onderbroken installatie.");
            }
            // The list of written paths is saved only after every target has succeeded.
            File.WriteAllText(Path.Combine(backup, "overzicht.txt"), string.Join(Environment.NewLine, writes.Keys), Encoding.UTF8);
        }
        catch
        {
            // Rollback covers every target, including ones not yet reached, which are rewritten
            // with their own earlier contents.
            foreach (var b in before)
            {
                if (b.Value != null) File.WriteAllBytes(b.Key, b.Value);
                else if (File.Exists(b.Key)) File.Delete(b.Key);
            }
            // A bare throw keeps the original exception type, which the self-test needs to be
            // IOException for the injected failure.
            throw;
        }
    }

    /// <summary>
    /// Windows Forms needs an STA thread. Main returns 0 on success and 1 on any failure, and
    /// extraction runs before Run so both modes see verified files.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            OpenEmbeddedPayload();
            return Run(args);
        }
        catch (Exception ex)
        {
            // In self-test mode the failure goes to the result file as JSON. Double quotes become
            // single quotes, and backslashes and control characters are escaped, so the message
            // cannot break the JSON string.
            if (args.Length == 2 && args[0] == "--self-test") File.WriteAllText(args[1], "{\"passed\":false,\"error\":\"" + Regex.Replace(ex.Message.Replace("\"", "'"), @"[\\\x00-\x1f]", m => "\\u" + ((int)m.Value[0]).ToString("x4")) + "\"}");
            else MessageBox.Show(ex.Message, "GP Technics installatie", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        finally
        {
            // This runs after both success and failure, including a partial extraction.
            CloseEmbeddedPayload();
        }
    }

    /// <summary>
    /// Exactly two arguments, with --self-test first, run the scripted check and write a JSON
    /// verdict to the second argument; any other arguments open the window, and --pilot anywhere
    /// selects the pilot endpoint.
    /// </summary>
    static int Run(string[] args)
    {
        if (args.Length == 2 && args[0] == "--self-test")
        {
            // The self-test installs into its own folder under temp and never touches the real
            // profile folders.
            var temp = Path.Combine(Path.GetTempPath(), "CalroRo-installer-test-" + Guid.NewGuid().ToString("N"));
            var local = Path.Combine(temp, "Local");
            var roaming = Path.Combine(temp, "Roaming");
            try
            {
                Verify();
                Install(local, roaming, Production, true, false);
                var support = Path.Combine(local, "CalroRo", "Revit");
                var changedManifest = Path.Combine(temp, "altered-manifest.txt");
                File.WriteAllText(changedManifest, "changed manifest");
                // A file holding arbitrary text must fail the seal check.
                bool manifestRejected = false; try { VerifySeal(changedManifest); } catch (Exception) { manifestRejected = true; }
                if (!manifestRejected) throw new Exception("Gewijzigde bestandslijst niet geweigerd.");
                var payloadFile = Path.Combine(Payload, "CalroRo.RevitSelector.dll");
                var original = File.ReadAllBytes(payloadFile);
                File.WriteAllText(payloadFile, "changed payload");
                // The finally block restores the DLL, so the later installs in this run copy the
                // real bytes.
                bool rejected = false; try { Verify(); } catch (Exception) { rejected = true; } finally { File.WriteAllBytes(payloadFile, original); }
                if (!rejected) throw new Exception("Gewijzigde payload niet geweigerd.");
                // Install does not manage this file; the later steps check that it survives both a
                // failed and a successful reinstall.
                File.WriteAllText(Path.Combine(support, "connection.dpapi"), "test-only-secret");
                var settingsBefore = File.ReadAllBytes(Path.Combine(support, "settings.json"));
                // The injected failure must surface as an IOException, and rollback must leave
                // settings.json byte-identical to the earlier production install.
                bool failed = false; try { Install(local, roaming, Pilot, true, true); } catch (IOException) { failed = true; }
                if (!failed || !File.ReadAllBytes(Path.Combine(support, "settings.json")).SequenceEqual(settingsBefore) || File.ReadAllText(Path.Combine(support, "connection.dpapi")) != "test-only-secret") throw new Exception("Herstelcontrole mislukt.");
                Install(local, roaming, Pilot, true, false);
                if (!File.ReadAllText(Path.Combine(support, "settings.json")).Contains(Pilot)) throw new Exception("Testomgeving niet ingesteld.");
                // Going from pilot back to production checks that settings.json is replaced on
                // each install.
                Install(local, roaming, Production, true, false);
                if (!File.ReadAllText(Path.Combine(support, "settings.json")).Contains(Production) || File.ReadAllText(Path.Combine(support, "connection.dpapi")) != "test-only-secret") throw new Exception("Upgrade naar productie mislukt.");
                // This verdict is written only when every step above has passed.
                File.WriteAllText(args[1], "{\"passed\":true,\"checks\":[\"standalone_embedded_payload\",\"payload_sha256\",\"payload_tamper_refused\",\"embedded_manifest_hash_tamper_refused\",\"production_install_fixture\",\"partial_failure_rollback\",\"connection_identity_preserved\",\"pilot_to_production_upgrade_fixture\"],\"fixture_only\":true}");
                return 0;
            }
            catch (Exception ex) { File.WriteAllText(args[1], "{\"passed\":false,\"error\":\"" + Regex.Replace(ex.Message.Replace("\"", "'"), @"[\\\x00-\x1f]", m => "\\u" + ((int)m.Value[0]).ToString("x4")) + "\"}"); return 1; }
        }
        // After the message loop ends, Run returns 0 whether or not an install succeeded.
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        var test = args.Contains("--pilot");
        Application.Run(new SetupWindow(test));
        return 0;
    }
}
