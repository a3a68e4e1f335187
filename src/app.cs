/*
 * Starts a packaged application from a zip archive embedded in this executable. It extracts the
 * files the archive's manifest lists into a per-package cache folder, and only rewrites files that
 * are missing or whose hash has changed. It then starts the entry program with the caller's
 * arguments and waits for it, passing its exit code back. A mutex named after the package
 * fingerprint lets only one launcher extract at a time. A splash window runs on its own thread
 * while files are written. It closes once the child shows a window, exits, or a timeout passes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace Framework.Project.Designer.Publishing.SingleExecutable {

static class BundleLauncher {
    [STAThread]
    static int Main(string[] args) {
        try {
            // Disposing the package closes the archive, and with it the embedded resource stream.
            // This happens whether the child ran or an exception was thrown.
            using (BundlePackage package = new BundlePackage())
                return package.RunExtracted(args);
        }
        catch (Exception error) {
            BundleDiagnostics.Write(error.ToString());
            // Any failure is logged to the diagnostics file. It is shown in a message box only
            // when the headless variable is not exactly "1".
            if (Environment.GetEnvironmentVariable("PROJECTDESIGNER_BUNDLE_HEADLESS") != "1")
                MessageBox.Show(
                    "The packaged application could not start.\n\n" + error.GetBaseException().Message,
                    Path.GetFileNameWithoutExtension(typeof(BundleLauncher).Assembly.Location),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            // Exit code 1 covers every startup failure. Otherwise the child's own exit code is
            // returned.
            return 1;
        }
    }
}

sealed class BundlePackage : IDisposable {
    /// <summary>
    /// Opened over the embedded resource with leaveOpen false, so disposing the archive also
    /// disposes the payload stream.
    /// </summary>
    readonly ZipArchive archive;
    readonly XmlDocument manifest;
    /// <summary>
    /// Must be a bare file name with no directory part; RunExtracted rejects it otherwise.
    /// </summary>
    internal string EntryFile { get; private set; }
    /// <summary>
    /// Names the cache subfolder and the mutex. It must be 64 uppercase hex characters before any
    /// extraction.
    /// </summary>
    readonly string fingerprint;
    /// <summary>
    /// Serializes access to the shared archive in ReadOptional.
    /// </summary>
    readonly object sync = new object();

    internal BundlePackage() {
        Stream payload = typeof(BundlePackage).Assembly.GetManifestResourceStream("Bundle.Payload");
        if (payload == null) throw new InvalidDataException("The embedded application payload is missing.");
        archive = new ZipArchive(payload, ZipArchiveMode.Read, false);
        manifest = new XmlDocument { XmlResolver = null };
        Stream stream = archive.GetEntry("bundle-manifest.xml").Open();
        try {
            // DTDs are rejected and no external resources are resolved while the manifest is read.
            XmlReaderSettings settings = new XmlReaderSettings {
                DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null
            };
            using (XmlReader reader = XmlReader.Create(stream, settings)) manifest.Load(reader);
        }
        finally { stream.Dispose(); }
        EntryFile = manifest.DocumentElement.GetAttribute("entryFile");
        fingerprint = manifest.DocumentElement.GetAttribute("fingerprint");
    }

    internal int RunExtracted(string[] args) {
        // The regex only admits uppercase A-F, which matches the uppercase hex that BitConverter
        // produces in the hash comparisons.
        if (fingerprint.Length != 64 || !Regex.IsMatch(fingerprint, "^[0-9A-F]+$"))
            throw new InvalidDataException("Invalid package fingerprint.");
        string cache = Environment.GetEnvironmentVariable("PROJECTDESIGNER_BUNDLE_CACHE");
        if (string.IsNullOrEmpty(cache))
            cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ProjectDesigner", "SingleExecutable");
        // The fingerprint becomes the folder name. A package with different content therefore
        // extracts beside older ones instead of over them.
        string root = Path.Combine(Path.GetFullPath(cache), fingerprint);
        string app = Path.GetFileNameWithoutExtension(typeof(BundlePackage).Assembly.Location);
        // Kept beside the package folders and keyed by this executable's name, so the chosen
        // language carries over between package versions.
        string languageFile = Path.Combine(Path.GetFullPath(cache), app + ".language");
        BundleSplashForm splash = null;
        // The splash is passed by ref. The inner method sets it to null after closing it, so this
        // finally only closes a splash left open by an exception.
        try { return RunExtracted(args, root, languageFile, ref splash); }
        finally { if (splash != null) splash.Finish(); }
    }

    int RunExtracted(string[] args, string root, string languageFile, ref BundleSplashForm splash) {
        bool locked = false;
        using (Mutex mutex = new Mutex(false, "Local\\ProjectDesigner.SingleExecutable." + fingerprint)) {
        try {
            // An abandoned mutex still grants ownership, so extraction proceeds after a previous
            // launcher died while holding it.
            try { locked = mutex.WaitOne(); } catch (AbandonedMutexException) { locked = true; }
            Directory.CreateDirectory(root);
            foreach (XmlElement node in manifest.DocumentElement.SelectNodes("file")) {
                string target = Path.GetFullPath(Path.Combine(root,
                    node.GetAttribute("path").Replace('/', Path.DirectorySeparatorChar)));
                // The separator is appended so that a sibling such as root + "x" fails the prefix
                // test. Paths that resolve outside the package folder are rejected.
                if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("A package path is outside its application directory.");
                string expected = node.GetAttribute("sha256");
                // A file marked preserveChanges is kept as it is once it exists, even if its hash
                // differs. Other existing files are kept only when their hash matches.
                if (File.Exists(target) && (node.GetAttribute("preserveChanges") == "true"
                        || FileHash(target) == expected)) continue;
                // The splash opens only at the first file that really needs writing, so a fully
                // cached start shows no window.
                if (splash == null && Environment.GetEnvironmentVariable("PROJECTDESIGNER_BUNDLE_HEADLESS") != "1")
                    splash = BundleSplashForm.Open(languageFile);
                byte[] data = ReadOptional(node.GetAttribute("path"));
                using (SHA256 sha256 = SHA256.Create()) {
                    // A missing archive entry and a hash mismatch both stop the launch before
                    // anything is written.
                    if (data == null || BitConverter.ToString(sha256.ComputeHash(data)).Replace("-", "") != expected)
                        throw new InvalidDataException("An embedded file failed integrity verification.");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // A random suffix keeps the temporary name unique beside the target. The data is
                // written there first and then swapped in, so the target is never left half
                // written.
                string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try {
                    File.WriteAllBytes(temporary, data);
                    if (File.Exists(target)) File.Replace(temporary, target, null);
                    else File.Move(temporary, target);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
        }
        finally { if (locked) mutex.ReleaseMutex(); }
        }
        if (Path.GetFileName(EntryFile) != EntryFile)
            throw new InvalidDataException("Invalid package entry file.");
        StringBuilder command = new StringBuilder();
        // Quotes each argument so the child's command-line parser rebuilds it exactly. Backslashes
        // are counted and only written out once it is known what follows them.
        foreach (string arg in args) {
            if (command.Length > 0) command.Append(' ');
            command.Append('"');
            int slashes = 0;
            foreach (char character in arg) {
                if (character == '\\') slashes++;
                else {
                    // Backslashes before a quote are doubled and one more escapes the quote
                    // itself. For a\"b the one pending slash becomes three, giving "a\\\"b".
                    command.Append('\\', character == '"' ? slashes*2 + 1 : slashes);
                    command.Append(character);
                    slashes = 0;
                }
            }
            // Trailing backslashes are doubled so the closing quote stays unescaped. C:\dir\
            // becomes "C:\dir\\" and an empty argument becomes "".
            command.Append('\\', slashes*2).Append('"');
        }
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(root, EntryFile), command.ToString()) {
            UseShellExecute = false,
            WorkingDirectory = Environment.CurrentDirectory
        };
        // These variables give the child this launcher's path and the shared language file.
        info.EnvironmentVariables["PROJECTDESIGNER_BUNDLE_LAUNCHER"] = typeof(BundlePackage).Assembly.Location;
        info.EnvironmentVariables["PROJECTDESIGNER_BUNDLE_LANGUAGE"] = languageFile;
        using (Process process = Process.Start(info)) {
        if (process == null) throw new IOException("The packaged application could not start.");
        if (splash != null) {
            Stopwatch waited = Stopwatch.StartNew();
            // Polls every 100 ms until the child exits or has a main window, for at most
            // SplashTimeout (60 seconds).
            while (waited.Elapsed < SplashTimeout) {
                process.Refresh();
                if (process.HasExited || process.MainWindowHandle != IntPtr.Zero) break;
                Thread.Sleep(100);
            }
            splash.Finish(); splash = null;
        }
        process.WaitForExit();
        return process.ExitCode;
        }
    }

    /// <summary>
    /// Returns uppercase hex with no dashes, the same form as the manifest's sha256 attribute.
    /// </summary>
    static string FileHash(string path) {
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha256 = SHA256.Create())
            return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");
    }

    /// <summary>
    /// Returns null when the archive has no entry at that path. Otherwise it returns the whole
    /// entry read into memory.
    /// </summary>
    internal byte[] ReadOptional(string path) {
        lock (sync) {
            ZipArchiveEntry entry = archive.GetEntry(path);
            if (entry == null) return null;
            using (Stream stream = entry.Open()) {
                using (MemoryStream output = new MemoryStream()) {
                    stream.CopyTo(output);
                    return output.ToArray();
                }
            }
        }
    }
    public void Dispose() { archive.Dispose(); }
    static readonly TimeSpan SplashTimeout = TimeSpan.FromSeconds(60);
}

static class BundleDiagnostics {
    /// <summary>
    /// Does nothing unless the diagnostics variable names a file. It appends UTF-8 without a byte
    /// order mark and ignores I/O and access errors.
    /// </summary>
    internal static void Write(string text) {
        string path = Environment.GetEnvironmentVariable("PROJECTDESIGNER_BUNDLE_DIAGNOSTICS");
        if (string.IsNullOrEmpty(path)) return;
        try { File.AppendAllText(path, text + Environment.NewLine, new UTF8Encoding(false)); }
        catch (IOException) {}
        catch (UnauthorizedAccessException) {}
    }
}

sealed class BundleSplashForm : Form {
    /// <summary>
    /// Layout in pixels. The window is ContentWidth + 2 * Edge = 380 wide, and its height follows
    /// the measured message.
    /// </summary>
    const int Edge = 20, ContentWidth = 340, Spacing = 12, BarHeight = 18;
    /// <summary>
    /// Set only by Finish, so OnFormClosing can tell its close from the user's.
    /// </summary>
    bool finishing;

    BundleSplashForm(System.Globalization.CultureInfo culture) {
        Text = Application.ProductName;
        Font = new System.Drawing.Font("Segoe UI", 9);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ControlBox = false;
        ShowInTaskbar = true;
        if (culture.TextInfo.IsRightToLeft) RightToLeft = RightToLeft.Yes;
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(typeof(BundleSplashForm).Assembly.Location); }
        catch (Exception) { ShowIcon = false; }
        Label message = new Label { Text = GetMessage(culture), Location = new System.Drawing.Point(Edge, Edge) };
        // The label height is the word-wrapped height of the text at 340 pixels, plus 4.
        message.Size = new System.Drawing.Size(ContentWidth, TextRenderer.MeasureText(
            message.Text, Font, new System.Drawing.Size(ContentWidth, 0), TextFormatFlags.WordBreak).Height + 4);
        ProgressBar progress = new ProgressBar {
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30,
            Location = new System.Drawing.Point(Edge, message.Bottom + Spacing),
            Size = new System.Drawing.Size(ContentWidth, BarHeight)
        };
        Controls.Add(message);
        Controls.Add(progress);
        ClientSize = new System.Drawing.Size(ContentWidth + Edge * 2, progress.Bottom + Edge);
    }

    /// <summary>
    /// Runs the form on a background STA thread with its own message loop. It waits up to 5000 ms
    /// for the form to be shown, or for the thread to fail. It may return null if the form was not
    /// yet created or its constructor threw.
    /// </summary>
    internal static BundleSplashForm Open(string languageFile) {
        System.Globalization.CultureInfo culture = ReadLanguage(languageFile);
        BundleSplashForm splash = null;
        using (ManualResetEvent ready = new ManualResetEvent(false)) {
            Thread thread = new Thread(delegate() {
                try {
                    splash = new BundleSplashForm(culture);
                    // Set also runs in finally, and ObjectDisposedException is caught because Open
                    // may already have disposed the event after its wait timed out.
                    splash.Shown += delegate { try { ready.Set(); } catch (ObjectDisposedException) {} };
                    Application.Run(splash);
                }
                catch (Exception error) { BundleDiagnostics.Write(error.ToString()); }
                finally { try { ready.Set(); } catch (ObjectDisposedException) {} }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne(5000);
        }
        return splash;
    }

    internal void Finish() {
        try {
            if (IsHandleCreated && !IsDisposed) {
                // Marshals the close onto the splash's own thread. Closing before the handle
                // exists is skipped.
                BeginInvoke((MethodInvoker)delegate { finishing = true; Close(); });
            }
        }
        catch (InvalidOperationException) {}
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
        // User attempts to close are cancelled until Finish has run.
        if (!finishing && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
        base.OnFormClosing(e);
    }

    static System.Globalization.CultureInfo ReadLanguage(string languageFile) {
        try {
            // The file's trimmed text is taken as a culture name. A missing file, an unknown name
            // or a read error falls back to the current UI culture.
            if (File.Exists(languageFile)) return System.Globalization.CultureInfo.GetCultureInfo(File.ReadAllText(languageFile).Trim());
        }
        catch (Exception error) { BundleDiagnostics.Write(error.ToString()); }
        return System.Globalization.CultureInfo.CurrentUICulture;
    }

    static string GetMessage(System.Globalization.CultureInfo culture) {
        // Chosen by two-letter language code. Any language not listed gets the English text.
        switch (culture.TwoLetterISOLanguageName) {
        case "da": return "Programmet klargøres. Vent venligst...";
        case "de": return "Das Programm wird vorbereitet. Bitte warten...";
        case "es": return "Preparando el programa. Espere, por favor...";
        case "fa": return "\u0628\u0631\u0646\u0627\u0645\u0647 \u062f\u0631 \u062d\u0627\u0644 \u0622\u0645\u0627\u062f\u0647\u200c\u0633\u0627\u0632\u06cc \u0627\u0633\u062a. \u0644\u0637\u0641\u0627\u064b \u0635\u0628\u0631 \u06a9\u0646\u06cc\u062f...";
        case "fr": return "Préparation du programme. Veuillez patienter...";
        case "it": return "Preparazione del programma. Attendere...";
        case "lv": return "Programma tiek sagatavota. Lūdzu, uzgaidiet...";
        case "nl": return "Het programma wordt voorbereid. Een ogenblik geduld...";
        case "pl": return "Trwa przygotowywanie programu. Proszę czekać...";
        case "pt": return "Preparando o programa. Aguarde...";
        case "ro": return "Programul se pregătește. Vă rugăm să așteptați...";
        case "ru": return "Подготовка программы. Пожалуйста, подождите...";
        case "sv": return "Programmet förbereds. Vänta...";
        case "tr": return "Program hazırlanıyor. Lütfen bekleyin...";
        default: return "Preparing the program. Please wait...";
        }
    }
}
}
