/*
 * Holds the app's shared constants and helpers. App builds the site links and opens URLs.
 * Localization chooses Czech or English and translates Czech strings through a lookup table.
 * Settings keeps the Dropbox root and language choice in small text files in the user's roaming
 * app-data folder, finds a Dropbox folder, and turns sign-in autostart on or off through the
 * current user's Run registry key. Texts holds the shared warning text. Localization.Apply has to
 * run first, because Code, Translate, the URL properties and the default rule text all read its
 * static En flag at the moment they are called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace DropboxIgnore
{
    /// <summary>Odkazy aplikace – pro hledání na webu i v okně O aplikaci jedny a tytéž.</summary>
    internal static class App
    {
        /// <summary>Jediné místo s verzí – ostatní text používá {0}.</summary>
        public const string Version = "2.1.0";
        /// <summary>
        /// Used twice in FeedbackUrl: once as the value of the fb query parameter and once as the
        /// fragment after '#'.
        /// </summary>
        public const string Id = "dropboxignore";
        public const string KofiUrl = "https://ko-fi.com/cysarix";
        public const string WebUrl = "https://syrivio.cz";

        /// <summary>
        /// Built again on every read, so it follows a language switch made while the app runs. For
        /// example, with En set to true the lang parameter becomes "en".
        /// </summary>
        public static string DownloadUrl
        {
            get { return "https://syrivio.cz/download?lang=" + Localization.Code + "#dropboxignore"; }
        }

        public static string FeedbackUrl
        {
            // Also built on every read. The parts are joined without URL-encoding, which is fine
            // while Id, Version and Code stay plain ASCII tokens.
            get { return "https://syrivio.cz/download?fb=" + Id + "&v=" + Version + "&lang=" + Localization.Code + "#" + Id; }
        }

        public static void OpenUrl(string url)
        {
            // Any failure, such as no handler being registered for the URL, is swallowed, so
            // callers get no error and nothing opens.
            try
            {
                // UseShellExecute has to be true for a URL to open in the default browser. On
                // modern .NET it defaults to false, and Process.Start then tries to run the URL as
                // an executable.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }
    }

    // ---------------------------------------------------------- preferovaný jazyk
    internal static class Localization
    {
        /// <summary>false = čeština bez překladu, true = angličtina (překlady níže).</summary>
        public static bool En;

        /// <summary>Zkratka jazyka do odkazů na web.</summary>
        public static string Code { get { return En ? "en" : "cs"; } }

        /// <summary>
        /// Holds the normalized stored choice: "cs", "en", or empty for "follow the system". En
        /// holds the resolved result.
        /// </summary>
        public static string Setting = string.Empty;

        /// <summary>Podle nastavení: "cs" / "en", a cokoliv jiného = automaticky podle systému
        /// (angličtina, jen když UI jazyk není čeština ani slovenština).</summary>
        public static void Apply(string setting)
        {
            // The comparison is exact and case-sensitive, so null, "EN" or " en" all fall back to
            // empty, which means automatic. LoadLang trims the file contents before they get here.
            Setting = (setting == "cs" || setting == "en") ? setting : string.Empty;
            // Resolution examples: a stored "cs" gives Czech no matter what the system uses. With
            // automatic, a system UI culture of sk-SK gives "sk", so En is false and the UI is
            // Czech; de-DE gives En true.
            if (Setting == "cs") En = false;
            else if (Setting == "en") En = true;
            else En = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "cs"
                      && System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "sk";
        }

        /// <summary>Základní tabulka je česká; klíče i {0} stejné v obou jazycích.
        /// Co tu není, se ukáže česky.</summary>
        public static string Translate(string cz)
        {
            // In Czech mode the key itself is the display text, so no lookup is needed.
            if (!En) return cz;
            // A missing key falls back to the Czech text. The lookup needs an exact match,
            // including trailing spaces and "\n", e.g. "Hlídání se nepodařilo spustit:\n".
            string en;
            return Dict.TryGetValue(cz, out en) ? en : cz;
        }

        /// <summary>
        /// The keys are the exact Czech strings passed to Translate. Each English value must keep
        /// the same {n} placeholders, so that string.Format works on either language; "{0}   —
        /// složek: {1}…" maps to "{0}   —   folders: {1}…" with all six slots. The first entry
        /// repeats the Texts.Warning literal word for word, so changing either one alone makes the
        /// warning fall back to Czech.
        /// </summary>
        public static readonly Dictionary<string, string> Dict = new Dictionary<string, string>
        {
            {"Značka platí jen na TOMTO počítači. Položky tu zůstanou na disku, ale Dropbox je smaže z cloudu a tím i z ostatních počítačů, kde je ještě nemáte označené. U build složek to nevadí: na druhém PC se při dalším buildu vytvoří znovu a se zapnutým hlídáním se tam hned označí.", "The mark applies to THIS computer only. The items stay on this disk, but Dropbox removes them from the cloud and from your other computers where they are not marked yet. For build folders that is fine: on the other PC they are created again by the next build and, with watching on, marked right away."},
            {"Nahlásit chybu nebo nápad…", "Report a bug or idea…"},
            {"O aplikaci…", "About…"},
            {"Hlídání se nepodařilo spustit:\n", "Watching could not be started:\n"},
            {"DropboxIgnore – hlídá pravidla", "DropboxIgnore – watching rules"},
            {"Otevřít", "Open"},
            {"Projít Dropbox podle pravidel teď", "Scan Dropbox by the rules now"},
            {"Ukončit (při příštím přihlášení se spustí znovu)", "Quit (starts again at next sign-in)"},
            {"{0} položek, např. {1}", "{0} items, e.g. {1}"},
            {"Nastaveno: nesynchronizovat", "Set: don't sync"},
            {"DropboxIgnore běží dál", "DropboxIgnore keeps running"},
            {"Hlídá pravidla na pozadí. Otevřít: dvojklik na ikonu. Ukončit: pravé tlačítko na ikoně.", "It watches the rules in the background. Open: double-click the icon. Quit: right-click the icon."},
            {"Dropbox – nesynchronizovat složky a soubory", "Dropbox – don't sync folders and files"},
            {"Složka Dropboxu:", "Dropbox folder:"},
            {"Změnit…", "Change…"},
            {"Obnovit (F5)", "Refresh (F5)"},
            {"Najít všechny nesynchronizované…", "Find all not synced…"},
            {"Pravidla a hlídání…", "Rules and watching…"},
            {"Více", "More"},
            {"Název", "Name"}, {"Stav", "Status"}, {"Velikost", "Size"}, {"Změněno", "Modified"},
            {"Nesynchronizovat", "Don't sync"},
            {"Znovu synchronizovat", "Sync again"},
            {"Otevřít v Průzkumníku", "Show in Explorer"},
            {"Červeně = nesynchronizuje se.  Šedě = uvnitř nesynchronizované složky.  Oranžově = odpovídá pravidlu, ještě neoznačeno.", "Red = not synced.  Grey = inside a folder that is not synced.  Orange = matches a rule, not marked yet."},
            {"Hlídání: ZAPNUTO ({0} pravidel)", "Watching: ON ({0} rules)"},
            {"Hlídání: vypnuto", "Watching: off"},
            {"Vyberte složku Dropboxu", "Select your Dropbox folder"},
            {"Složka Dropboxu nebyla nalezena – zvolte ji tlačítkem Změnit…", "Dropbox folder not found – choose it with Change…"},
            {"Chyba při čtení složky: ", "Error reading the folder: "},
            {"{0}   —   složek: {1}, souborů: {2}, nesynchronizováno: {3}{4}{5}", "{0}   —   folders: {1}, files: {2}, not synced: {3}{4}{5}"},
            {", čeká podle pravidel: ", ", waiting by rules: "},
            {"   (celá složka se nesynchronizuje)", "   (the whole folder is not synced)"},
            {"Nelze otevřít", "Cannot open"},
            {"Kořen Dropboxu", "Dropbox root"},
            {"NESYNCHRONIZUJE SE", "NOT SYNCED"},
            {"nesynchronizuje se (nadřazená složka)", "not synced (parent folder)"},
            {"odpovídá pravidlu – zatím se synchronizuje", "matches a rule – still syncing"},
            {"synchronizuje se", "synced"},
            {"    … a dalších ", "    … and more: "},
            {"Nastavit jako NESYNCHRONIZOVAT:\n\n", "Set as DON'T SYNC:\n\n"},
            {"\n\nPokračovat?", "\n\nContinue?"},
            {"Některé položky odpovídají pravidlům a hlídání je zapnuté – při další kontrole by se znovu označily.\nPokud je chcete synchronizovat trvale, upravte pravidla.\n\nPřesto zrušit značku?", "Some items match the rules and watching is on – they would be marked again at the next check.\nTo sync them permanently, edit the rules.\n\nRemove the mark anyway?"},
            {"Některé položky se nepodařilo změnit:\n\n", "Some items could not be changed:\n\n"},
            {"Chyba", "Error"},
            {"Pravidla a hlídání", "Rules and watching"},
            {"Pravidla se ukládají do souboru {0} v kořeni Dropboxu, takže je mají všechny počítače.\nSamotná značka „nesynchronizovat“ ale platí jen na počítači, kde se nastaví – proto na KAŽDÉM PC zapněte hlídání: pak se každá nová složka podle pravidel (např. po novém buildu) označí hned, jak vznikne.", "Rules are saved to the file {0} in the root of your Dropbox, so all your computers have them.\nThe “don't sync” mark itself only applies to the computer where it is set – so turn watching on on EACH PC: then every new folder matching the rules (e.g. after a new build) is marked as soon as it appears."},
            {"Hlídat na pozadí a spouštět s Windows (ikona v oznamovací oblasti) – na tomto počítači. Při zapnutém hlídání se uložená pravidla použijí automaticky.", "Watch in the background and start with Windows (icon in the notification area) – on this computer. With watching on, the saved rules are applied automatically."},
            {"Uložit", "Save"},
            {"Uložit a použít teď…", "Save and apply now…"},
            {"Výchozí pravidla", "Default rules"},
            {"Zavřít", "Close"},
            {"Uložit změny v pravidlech?", "Save changes to the rules?"},
            {"Pravidla", "Rules"},
            {"Pravidla se nepodařilo uložit:\n", "The rules could not be saved:\n"},
            {"Nejsou zadaná žádná pravidla.", "No rules are set."},
            {"Pravidlům neodpovídá nic dalšího – všechno je už označené.", "Nothing else matches the rules – everything is already marked."},
            {"Podle pravidel se nastaví jako NESYNCHRONIZOVAT ({0}):\n\n{1}\n{2}\n\nPokračovat?", "By the rules, these will be set as DON'T SYNC ({0}):\n\n{1}\n{2}\n\nContinue?"},
            {"Použít pravidla", "Apply rules"},
            {"Některé položky se nepodařilo označit:\n\n", "Some items could not be marked:\n\n"},
            {"Prohledávám Dropbox…", "Scanning Dropbox…"},
            {"Prohledávám…", "Scanning…"},
            {"Storno", "Cancel"},
            {"Prohledáno složek: {0}\nOdpovídá pravidlům: {1}", "Folders scanned: {0}\nMatching the rules: {1}"},
            {"Nesynchronizované položky – ", "Not synced items – "},
            {"Cesta (relativně k Dropboxu)", "Path (relative to Dropbox)"},
            {"Typ", "Type"},
            {"Zobrazit ve stromu", "Show in tree"},
            {"Znovu synchronizovat vybrané", "Sync selected again"},
            {"Zastavit hledání", "Stop search"},
            {"složka", "folder"},
            {"soubor", "file"},
            {"{0}Prohledáno {1} složek a {2} souborů. Nesynchronizovaných položek: {3}.", "{0}Scanned {1} folders and {2} files. Not synced items: {3}."},
            {"Zastaveno. ", "Stopped. "},
            {"Hotovo. ", "Done. "},
            {"Prohledávám…  složek {0}, souborů {1}, nalezeno {2}", "Scanning…  folders {0}, files {1}, found {2}"},
            {"O aplikaci DropboxIgnore", "About DropboxIgnore"},
            {"verze {0} · Windows 10/11 · zdarma", "version {0} · Windows 10/11 · free"},
            {"Označí složky a soubory v Dropboxu, které se nemají synchronizovat (build složky, node_modules, dočasná data), a hlídá je podle pravidel.", "Marks Dropbox folders and files that should not sync (build folders, node_modules, temporary data) and watches them by rules."},
            {"Nejnovější verze a návod", "Latest version and guide"},
            {"Nahlásit chybu nebo nápad", "Report a bug or idea"},
            {"Podpořit vývoj", "Support development"},
            {"DropboxIgnore je zdarma – když šetří čas, kupte mi kafe.", "DropboxIgnore is free – if it saves you time, buy me a coffee."},
            {"Vytvořil", "Made by"},
            {"vývoj hardwaru, firmwaru a softwaru · syrivio.cz", "hardware, firmware and software development · syrivio.cz"},
        };
    }


    /// <summary>
    /// Per-computer settings. They stay out of Dropbox so each PC keeps its own root path, language
    /// and autostart state. The load, save and autostart members catch exceptions and return null,
    /// empty or false instead of throwing.
    /// </summary>
    static class Settings
    {
        /// <summary>
        /// The Run key under HKEY_CURRENT_USER starts listed programs when the user signs in.
        /// RunName serves both as the value name there and as the app-data subfolder name.
        /// </summary>
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string RunName = "DropboxIgnore";

        static string FilePath
        {
            get
            {
                // Resolves to %APPDATA%\DropboxIgnore\root.txt, in the roaming profile of the
                // current user.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), RunName);
                return Path.Combine(dir, "root.txt");
            }
        }

        public static string LoadRoot()
        {
            try
            {
                // The stored path is returned only if that folder still exists. A missing file, a
                // stale path or a read error all give null.
                if (File.Exists(FilePath))
                {
                    string p = File.ReadAllText(FilePath).Trim();
                    if (Directory.Exists(p)) return p;
                }
            }
            catch { }
            return null;
        }

        public static void SaveRoot(string p)
        {
            try
            {
                // CreateDirectory creates the app-data subfolder on the first save and does
                // nothing if it already exists; the write would fail without it.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, p);
            }
            catch { }
        }

        // jazyk se nečte z Dropboxu: stejný soubor je na všech počítačích
        static string LangPath
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), RunName);
                return Path.Combine(dir, "lang.txt");
            }
        }

        public static string LoadLang()
        {
            // A missing file or a read error gives empty text, which Localization.Apply treats as
            // automatic.
            try { return File.Exists(LangPath) ? File.ReadAllText(LangPath).Trim() : string.Empty; }
            catch { return string.Empty; }
        }

        public static void SaveLang(string v)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LangPath));
                // Null is saved as an empty file, which loads back as "automatic".
                File.WriteAllText(LangPath, v ?? string.Empty);
            }
            catch { }
        }

        /// <summary>
        /// Tries three sources in order: Dropbox's info.json files, then a Dropbox folder at the
        /// root of each fixed drive, then %USERPROFILE%\Dropbox. The first folder that exists wins,
        /// and null means none was found.
        /// </summary>
        public static string DetectDropbox()
        {
            // The local app-data copy is checked before the roaming one.
            string[] infoFiles = {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Dropbox\info.json"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Dropbox\info.json")
            };
            foreach (string f in infoFiles)
            {
                try
                {
                    // A missing or unreadable file, or one without a usable path, just moves on to
                    // the next candidate.
                    if (!File.Exists(f)) continue;
                    // Takes the first "path" string value in the JSON text, allowing escaped
                    // characters inside the quotes. If the file lists several accounts, the one
                    // written first wins.
                    Match m = Regex.Match(File.ReadAllText(f), "\"path\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                    if (!m.Success) continue;
                    // JSON doubles its backslashes, so a captured C:\\Users\\Name\\Dropbox becomes
                    // C:\Users\Name\Dropbox before the existence check.
                    string p = Regex.Unescape(m.Groups[1].Value);
                    if (Directory.Exists(p)) return p;
                }
                catch { }
            }
            // Drives are tried in the order they are enumerated. For example, D:\Dropbox is
            // returned if it exists and no info.json path matched.
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try
                {
                    // Removable, network and optical drives are skipped. A drive that is not ready
                    // and throws is caught and passed over.
                    if (d.DriveType != DriveType.Fixed) continue;
                    string c = Path.Combine(d.RootDirectory.FullName, "Dropbox");
                    if (Directory.Exists(c)) return c;
                }
                catch { }
            }
            // Last fallback. If that folder is also missing, the result is null.
            string def = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Dropbox");
            return Directory.Exists(def) ? def : null;
        }

        /// <summary>
        /// The getter reports only whether the Run value exists, not whether it points to this
        /// executable.
        /// </summary>
        public static bool Autostart
        {
            get
            {
                try
                {
                    // OpenSubKey opens the key read-only and returns null if the key is missing,
                    // which counts as "off".
                    using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey))
                        return k != null && k.GetValue(RunName) != null;
                }
                catch { return false; }
            }
            set
            {
                try
                {
                    // CreateSubKey opens the key for writing and creates it first if it does not
                    // exist.
                    using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey))
                    {
                        // The executable path is quoted so that paths containing spaces survive,
                        // and /tray is appended as the launch argument. When turning autostart
                        // off, the value is deleted only if present, because DeleteValue throws
                        // when the name does not exist.
                        if (value)
                            k.SetValue(RunName, "\"" + Application.ExecutablePath + "\" /tray");
                        else if (k.GetValue(RunName) != null)
                            k.DeleteValue(RunName);
                    }
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Texts shared by several windows.
    /// </summary>
    static class Texts
    {
        public static string Warning
        {
            get
            {
                // Translated on every read, so the current language applies. The literal must stay
                // identical to its key in Localization.Dict.
                return Localization.Translate(@"Značka platí jen na TOMTO počítači. Položky tu zůstanou na disku, ale Dropbox je smaže z cloudu a tím i z ostatních počítačů, kde je ještě nemáte označené. U build složek to nevadí: na druhém PC se při dalším buildu vytvoří znovu a se zapnutým hlídáním se tam hned označí.");
            }
        }
    }

}
