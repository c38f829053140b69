/*
 * Verifies, extracts and installs a signed update package, and shows a dialog that runs the
 * installation and reports its progress. ParseManifest checks an RSA signature over a base64
 * payload before it deserializes the manifest and bounds its version, size, hash format and URL.
 * VerifyPackage then compares the downloaded file's length and SHA-256 with that manifest. Install
 * extracts into a staging folder, checks the staged executable's assembly version, then copies
 * each file over the install root, backing up existing files and undoing the copies in reverse
 * order if one fails. UpdateWorkspace locks work directories through a lock file and deletes stale
 * ones only after checking their name, marker and contents.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;
using Localization;

namespace App
{
    /// <summary>
    /// Borderless modal form that runs the Installer delegate and mirrors its progress; the busy
    /// flag keeps the form open while the delegate's task is pending.
    /// </summary>
    sealed class UpdateDialog : Form
    {
        readonly Label status, percent, progressText, sizeText;
        readonly FlatProgressBar progress;
        readonly Button install, later;
        /// <summary>
        /// Fixed at construction and used as the second figure in every size readout; progress
        /// reports never change it.
        /// </summary>
        readonly long totalSize;
        /// <summary>
        /// True from the start of StartInstall until the installer finishes or fails; while set,
        /// FormClosing cancels every close, including Escape through CancelButton.
        /// </summary>
        bool busy;
        /// <summary>
        /// Must be set before Install is clicked, or StartInstall does nothing. It receives
        /// ReportProgress as its callback, and the dialog treats any exception from the awaited
        /// task as a failed install.
        /// </summary>
        internal Func<Action<int, string, long>, Task> Installer;
        internal UpdateDialog(string version, long packageSize)
        {
            // AutoScaleMode is None, so the pixel coordinates below are not rescaled on high-DPI
            // displays.
            totalSize = packageSize; Text = StringTable.CachedString274(); AutoScaleMode = AutoScaleMode.None; ClientSize = new Size(560, 400);
            FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            BackColor = Color.FromArgb(50, 50, 50); ForeColor = Color.White; Font = new Font(StringTable.CachedString20(), 16, FontStyle.Regular, GraphicsUnit.Pixel);
            status = new Label { Text = StringTable.CachedString275(), Left = 40, Top = 36, Width = 480, Height = 36, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(StringTable.CachedString20(), 24, FontStyle.Regular, GraphicsUnit.Pixel) };
            var title = new Label { Text = StringTable.CachedString276() + version, Left = 40, Top = 83, Width = 480, Height = 26, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(170, 170, 170) };
            percent = new Label { Text = StringTable.CachedString277(), Left = 40, Top = 126, Width = 480, Height = 56, TextAlign = ContentAlignment.MiddleCenter };
            progress = new FlatProgressBar { Left = 40, Top = 196, Width = 480, Height = 6, Visible = false };
            progressText = new Label { Left = 40, Top = 216, Width = 90, Height = 25, Visible = false };
            sizeText = new Label { Text = FormatSize(packageSize), Left = 140, Top = 216, Width = 380, Height = 25, TextAlign = ContentAlignment.MiddleRight };
            install = new Button { Text = StringTable.CachedString35(), Left = 40, Top = 263, Width = 480, Height = 44, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.Black };
            later = new Button { Text = StringTable.CachedString38(), Left = 40, Top = 317, Width = 480, Height = 44, FlatStyle = FlatStyle.Flat, ForeColor = Color.White };
            install.FlatAppearance.BorderSize = 0; later.FlatAppearance.BorderColor = Color.FromArgb(120, 120, 120);
            Controls.AddRange(new Control[] { status, title, percent, progress, progressText, sizeText, install, later });
            AcceptButton = install; CancelButton = later; install.Click += (sender, args) => StartInstall(); later.Click += (sender, args) => { DialogResult = DialogResult.Cancel; Close(); };
            // Blocks closing while busy, so the dialog cannot vanish mid-install; StartInstall
            // clears busy before its own Close call.
            FormClosing += (sender, args) => { if (busy) args.Cancel = true; };
        }
        /// <summary>
        /// Uses binary units: at or above 1048576 bytes it divides by 1048576, otherwise by 1024.
        /// For example, 1572864 bytes becomes 1.5 of the larger unit and 512 bytes becomes 0.5 of
        /// the smaller unit before formatting. Negative values fall into the smaller-unit branch.
        /// </summary>
        internal static string FormatSize(long bytes)
        {
            return bytes >= 1048576 ? (bytes / 1048576.0).ToString(StringTable.CachedString141()) + StringTable.CachedString278() : (bytes / 1024.0).ToString(StringTable.CachedString147()) + StringTable.CachedString279();
        }
        /// <summary>
        /// async void, so no caller can observe failures; every exception from Installer is handled
        /// here. The busy check also stops a second click or Enter press from starting a parallel
        /// install.
        /// </summary>
        internal async void StartInstall()
        {
            if (busy || Installer == null) return; busy = true; install.Enabled = false; install.Text = StringTable.CachedString314(); later.Enabled = false; later.Visible = false; progress.Visible = true; progress.Value = 0; progressText.Visible = true;
            status.Text = StringTable.CachedString639(); percent.Text = StringTable.CachedString650(); sizeText.Text = FormatSize(0) + StringTable.CachedString109() + FormatSize(totalSize); progressText.Text = StringTable.CachedString651();
            // busy is cleared before Close because FormClosing would otherwise cancel the close.
            // On failure, the catch swallows the exception and restores both buttons so the user
            // can retry or dismiss.
            try { await Installer(ReportProgress); busy = false; DialogResult = DialogResult.OK; Close(); }
            catch { busy = false; install.Enabled = true; later.Enabled = true; later.Visible = true; install.Text = StringTable.CachedString313(); status.Text = StringTable.CachedString652(); percent.Text = StringTable.CachedString653(); install.Focus(); }
        }

        /// <summary>
        /// Clamps the percentage to 0..100 for the bar but tests the raw value for completion, so a
        /// report of 150 shows 100 and switches to the finished texts. It writes to controls
        /// directly, so WinForms requires it to run on the dialog's UI thread.
        /// </summary>
        void ReportProgress(int percentDone, string statusText, long bytesDone)
        {
            progress.Value = Math.Max(0, Math.Min(100, percentDone)); status.Text = statusText;
            progressText.Text = progress.Value + StringTable.CachedString47(); sizeText.Text = FormatSize(bytesDone) + StringTable.CachedString109() + FormatSize(totalSize);
            if (percentDone >= 100)
            {
                percent.Text = StringTable.CachedString280();
                install.Text = StringTable.CachedString281();
            }
        }
    }
    /// <summary>
    /// Minimal progress bar: Value is clamped to 0..100, and every change invalidates the control
    /// so the fill repaints.
    /// </summary>
    sealed class FlatProgressBar : Control
    {
        int value; internal int Value { get { return this.value; } set { this.value = Math.Max(0, Math.Min(100, value)); Invalidate(); } }
        /// <summary>
        /// The double-buffering styles avoid flicker on frequent updates; the bar takes no tab stop
        /// and reports itself as a progress bar to accessibility tools.
        /// </summary>
        internal FlatProgressBar() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); TabStop = false; AccessibleRole = AccessibleRole.ProgressBar; }
        /// <summary>
        /// The fill width uses integer arithmetic: with Width 480 and Value 25, 480*25/100 gives
        /// 120 pixels. At 0 only the background is drawn.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); e.Graphics.Clear(Color.FromArgb(88, 88, 88)); if (value > 0) e.Graphics.FillRectangle(Brushes.White, 0, 0, Width * value / 100, Height); }
    }
    /// <summary>
    /// Property names are lowercase so JavaScriptSerializer maps them from the signed payload's
    /// JSON keys; ParseManifest validates every field before returning one.
    /// </summary>
    internal sealed class UpdateManifest
    {
        public string version { get; set; }
        public string packageUrl { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
    }
    internal static class UpdateInstaller
    {
        /// <summary>
        /// 1073741824 bytes (1 GiB) is the largest package size a manifest may declare.
        /// </summary>
        internal const long MaxPackageSize = 1073741824;
        /// <summary>
        /// Reads an embedded resource as text. GetManifestResourceStream returns null for a missing
        /// resource, which makes the StreamReader constructor throw.
        /// </summary>
        internal static string ReadEmbeddedKey()
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(StringTable.CachedString282()))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
        /// <summary>
        /// Rejects input over 65536 characters before parsing. The envelope must be a flat
        /// string-to-string object: a missing key throws KeyNotFoundException and bad base64 throws
        /// FormatException. The signature is checked over the raw payload bytes before any payload
        /// field is read.
        /// </summary>
        internal static UpdateManifest ParseManifest(string json, string publicKeyXml)
        {
            if (json.Length > 65536) throw new InvalidDataException(StringTable.CachedString283());
            var serializer = new JavaScriptSerializer();
            var envelope = serializer.Deserialize<Dictionary<string, string>>(json);
            var payloadBytes = Convert.FromBase64String(envelope[StringTable.CachedString284()]);
            var signature = Convert.FromBase64String(envelope[StringTable.CachedString285()]);
            using (var rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key from being stored in a CSP key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKeyXml);
                if (!rsa.VerifyData(payloadBytes, CryptoConfig.MapNameToOID(StringTable.CachedString286()), signature))
                    throw new InvalidDataException(StringTable.CachedString287());
            }
            // The strict UTF-8 decoder throws on invalid byte sequences instead of substituting
            // characters, so only the exact signed bytes are interpreted.
            var payload = serializer.Deserialize<UpdateManifest>(new UTF8Encoding(false, true).GetString(payloadBytes));
            Version v;
            if (payload == null || !Version.TryParse(payload.version, out v) || v.Build < 0 || v.Revision < 0 ||
                payload.size <= 0 || payload.size > MaxPackageSize || !Regex.IsMatch(payload.sha256 ?? StringTable.CachedString18(), StringTable.CachedString288()))
                throw new InvalidDataException(StringTable.CachedString289());
            ValidatePackageUrl(payload.packageUrl);
            return payload;
        }
        /// <summary>
        /// Requires an absolute URI with one of two accepted schemes and UserInfo equal to a fixed
        /// value. The 8192-character limit applies to the raw string, and any failure throws rather
        /// than returning null.
        /// </summary>
        internal static Uri ValidatePackageUrl(string p)
        {
            Uri u;
            if (!Uri.TryCreate(p, UriKind.Absolute, out u) || ((u.Scheme != StringTable.CachedString52() && u.Scheme != StringTable.CachedString61()) ||
                u.UserInfo != StringTable.CachedString18() || p.Length > 8192)) throw new InvalidDataException(StringTable.CachedString290());
            return u;
        }
        /// <summary>
        /// Checks the file length first, so a wrong-sized file fails without hashing. The hex
        /// SHA-256 is then compared case-insensitively, so the manifest hash may be upper or lower
        /// case.
        /// </summary>
        internal static void VerifyPackage(string p, UpdateManifest package)
        {
            if (new FileInfo(p).Length != package.size) throw new InvalidDataException(StringTable.CachedString291());
            using (var f = File.OpenRead(p))
            using (var s = SHA256.Create())
            {
                var h = BitConverter.ToString(s.ComputeHash(f)).Replace(StringTable.CachedString213(), StringTable.CachedString18());
                if (!h.Equals(package.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(StringTable.CachedString292());
            }
        }

        /// <summary>
        /// Turns a zip entry name with forward slashes into a platform relative path. The whole
        /// name is limited to 220 characters and checked against fixed values. Each segment is
        /// checked against fixed values, invalid file-name characters and a regex, and the first
        /// segment must not equal either of two reserved names. Trailing slashes are trimmed, so a
        /// directory entry maps to its directory path.
        /// </summary>
        internal static string ToRelativePath(string p)
        {
            if (string.IsNullOrEmpty(p) || p.Contains(StringTable.CachedString293()) || p.Length > 220 || p.StartsWith(StringTable.CachedString85()))
                throw new InvalidDataException(StringTable.CachedString294());
            var parts = p.TrimEnd('/').Split('/');
            foreach (var c in parts)
                if (c == StringTable.CachedString18() || c == StringTable.CachedString225() || c == StringTable.CachedString22() || c.EndsWith(StringTable.CachedString225()) ||
                    c.EndsWith(StringTable.CachedString50()) || c.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                    Regex.IsMatch(c, StringTable.CachedString295(), RegexOptions.IgnoreCase)) throw new InvalidDataException(StringTable.CachedString296());
            if (parts[0].Equals(StringTable.CachedString191(), StringComparison.OrdinalIgnoreCase) || parts[0].Equals(StringTable.CachedString195(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(StringTable.CachedString297());
            return Path.Combine(parts);
        }
        /// <summary>
        /// The root prefix ends with a separator, so for root C:\app the path C:\app2\x is rejected
        /// even though it starts with C:\app. GetFullPath collapses any ".." before the comparison.
        /// </summary>
        internal static string ResolveUnder(string root, string relative)
        {
            var rootPrefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(root, relative));
            if (!fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(StringTable.CachedString298());
            return fullPath;
        }
        /// <summary>
        /// Walks from the full path up through each ancestor until GetDirectoryName returns null at
        /// the volume root. Parts that do not exist yet are skipped, and any existing part marked
        /// as a reparse point, such as a symlink or junction, throws.
        /// </summary>
        internal static void EnsureNoReparsePoints(string p)
        {
            for (var current = Path.GetFullPath(p); current != null; current = Path.GetDirectoryName(current))
            {
                if (!Directory.Exists(current) && !File.Exists(current)) continue;
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException(StringTable.CachedString299());
            }
        }
        /// <summary>
        /// Each entry is checked before anything is written. The archive may have at most 5000
        /// entries, and names may not repeat case-insensitively. Entries whose Unix mode in the
        /// high 16 bits of ExternalAttributes is 0xA000 (symlink) are rejected. The declared
        /// uncompressed lengths may total at most 2^31 bytes, and directory entries are counted
        /// before being skipped.
        /// </summary>
        internal static List<string> ExtractPackage(string packageFile, string targetDir)
        {
            var entries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var extracted = new List<string>();
            long total = 0;
            bool foundExecutable = false;
            using (var zip = ZipFile.OpenRead(packageFile))
            {
                if (zip.Entries.Count > 5000) throw new InvalidDataException(StringTable.CachedString300());
                foreach (var entry in zip.Entries)
                {
                    var relative = ToRelativePath(entry.FullName);
                    if (!entries.Add(relative) || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                        throw new InvalidDataException(StringTable.CachedString301());
                    total += entry.Length;
                    if (total > (1L << 31)) throw new InvalidDataException(StringTable.CachedString302());
                    if (entry.FullName.EndsWith(StringTable.CachedString85())) continue;
                    var destination = ResolveUnder(targetDir, relative);
                    EnsureNoReparsePoints(destination);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // overwrite is false, so a file already in staging (for example, from an
                    // earlier run in the same work directory) throws instead of being replaced.
                    entry.ExtractToFile(destination, false);
                    extracted.Add(relative);
                    if (relative.Equals(StringTable.CachedString303(), StringComparison.OrdinalIgnoreCase)) foundExecutable = true;
                }
            }
            // A package without the required executable fails after extraction, leaving staging
            // populated.
            if (!foundExecutable) throw new InvalidDataException(StringTable.CachedString304());
            return extracted;
        }

        /// <summary>
        /// The order matters: hash check, reparse checks on both roots, extraction into staging,
        /// then the version check on the staged executable. Only then are the install targets
        /// checked, all before the first copy. The progress callback receives the count of files
        /// copied, not a percentage.
        /// </summary>
        internal static void Install(string p, string r, string workDir, UpdateManifest package, Action<int> progress = null)
        {
            VerifyPackage(p, package);
            EnsureNoReparsePoints(r);
            EnsureNoReparsePoints(workDir);
            var staging = Path.Combine(workDir, StringTable.CachedString305());
            var backup = Path.Combine(workDir, StringTable.CachedString306());
            Directory.CreateDirectory(staging);
            Directory.CreateDirectory(backup);
            var extracted = ExtractPackage(p, staging);
            // package.version already passed Version.TryParse in ParseManifest, so this
            // constructor does not throw for a parsed manifest.
            if (AssemblyName.GetAssemblyName(Path.Combine(staging, StringTable.CachedString303())).Version != new Version(package.version))
                throw new InvalidDataException(StringTable.CachedString307());
            foreach (var relative in extracted) EnsureNoReparsePoints(ResolveUnder(r, relative));
            var changedFiles = new List<string>();
            var backedUp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // For each file, the existing target is backed up first, and the file is recorded
                // in changedFiles before the overwrite, so a copy that fails midway is still
                // rolled back.
                for (int changedCount = 0; changedCount < extracted.Count; changedCount++)
                {
                    var relative = extracted[changedCount];
                    var target = ResolveUnder(r, relative);
                    var backupFile = ResolveUnder(backup, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (File.Exists(target))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(backupFile));
                        // overwrite is false, so a leftover backup file throws before its target
                        // is touched and triggers rollback of the earlier files.
                        File.Copy(target, backupFile, false);
                        backedUp.Add(relative);
                    }
                    changedFiles.Add(relative);
                    File.Copy(ResolveUnder(staging, relative), target, true);
                    if (progress != null) progress(changedCount + 1);
                }
            }
            catch
            {
                var rollbackErrors = new List<Exception>();
                // Undoes copies in reverse order: targets that existed get their backup restored,
                // and files the update created are deleted. Errors are collected so one failure
                // does not stop the remaining restores.
                foreach (var relative in changedFiles.AsEnumerable().Reverse())
                {
                    try
                    {
                        var target = ResolveUnder(r, relative);
                        if (backedUp.Contains(relative)) File.Copy(ResolveUnder(backup, relative), target, true);
                        else if (File.Exists(target)) File.Delete(target);
                    }
                    catch (Exception ex) { rollbackErrors.Add(ex); }
                }
                if (rollbackErrors.Count > 0)
                {
                    // Includes the backup path so the remaining files can be restored by hand; if
                    // every restore succeeded, the original exception is rethrown instead.
                    throw new AggregateException(StringTable.CachedString308() + backup, rollbackErrors);
                }
                throw;
            }
        }
    }
    internal static class UpdateWorkspace
    {
        /// <summary>
        /// FileShare.None makes the returned stream an exclusive lock held until it is disposed;
        /// another open of the same file throws IOException.
        /// </summary>
        internal static FileStream OpenLock(string p)
        {
            UpdateInstaller.EnsureNoReparsePoints(p);
            Directory.CreateDirectory(p);
            var l = Path.Combine(p, StringTable.CachedString309());
            UpdateInstaller.EnsureNoReparsePoints(l);
            return new FileStream(l, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        /// <summary>
        /// Only IOException is retried, up to 51 attempts with 100 ms between them, which is about
        /// 5 seconds of waiting before the last exception propagates.
        /// </summary>
        internal static FileStream OpenLockWithRetry(string p)
        {
            for (int attempt = 0; ; attempt++)
            {
                try { return OpenLock(p); }
                catch (IOException)
                {
                    if (attempt >= 50) throw;
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Post-order walk: each subdirectory is added after its contents, so deleting dirs in list
        /// order removes children before parents. Every file and directory is checked for reparse
        /// points.
        /// </summary>
        static void CollectEntries(string p, List<string> files, List<string> dirs)
        {
            UpdateInstaller.EnsureNoReparsePoints(p);
            foreach (var f in Directory.GetFiles(p)) { UpdateInstaller.EnsureNoReparsePoints(f); files.Add(f); }
            foreach (var d in Directory.GetDirectories(p)) { CollectEntries(d, files, dirs); dirs.Add(d); }
        }

        /// <summary>
        /// Deletes a directory only if its name parses as a GUID in a fixed format. With
        /// requireMarker, the marker must exist, be at most 128 bytes, start with a fixed prefix
        /// and hold a Version after its first ten characters. Without it, a directory that contains
        /// a backup folder is kept. The listed exception types return false and may leave a partial
        /// deletion.
        /// </summary>
        internal static bool TryDelete(string p, bool requireMarker)
        {
            try
            {
                var f = Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar);
                Guid g;
                if (!Guid.TryParseExact(Path.GetFileName(f), StringTable.CachedString193(), out g) || !Directory.Exists(f)) return false;
                UpdateInstaller.EnsureNoReparsePoints(f);
                using (OpenLock(f))
                {
                    var marker = Path.Combine(f, StringTable.CachedString310());
                    UpdateInstaller.EnsureNoReparsePoints(marker);
                    if (requireMarker)
                    {
                        if (!File.Exists(marker) || new FileInfo(marker).Length > 128) return false;
                        var s = File.ReadAllText(marker).Trim();
                        Version v;
                        if (!s.StartsWith(StringTable.CachedString311(), StringComparison.Ordinal) || !Version.TryParse(s.Substring(10), out v)) return false;
                    }
                    else if (Directory.Exists(Path.Combine(f, StringTable.CachedString306()))) return false;
                    var inUseFile = Path.Combine(f, StringTable.CachedString312());
                    UpdateInstaller.EnsureNoReparsePoints(inUseFile);
                    // Opening the in-use file exclusively throws IOException if another process
                    // holds it, and TryDelete then returns false without deleting anything.
                    if (File.Exists(inUseFile)) using (new FileStream(inUseFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                    var files = new List<string>(); var dirs = new List<string>();
                    CollectEntries(f, files, dirs);
                    foreach (var x in files) if (!x.Equals(marker, StringComparison.OrdinalIgnoreCase) &&
                        !x.Equals(Path.Combine(f, StringTable.CachedString309()), StringComparison.OrdinalIgnoreCase)) { UpdateInstaller.EnsureNoReparsePoints(x); File.Delete(x); }
                    foreach (var x in dirs) { UpdateInstaller.EnsureNoReparsePoints(x); Directory.Delete(x, false); }
                    // The marker is removed after all other contents, so a run that fails partway
                    // leaves a directory that CleanupStale can still recognise later.
                    if (File.Exists(marker)) File.Delete(marker);
                }
                // Runs after the using block has released the lock handle; the non-recursive
                // Directory.Delete fails if anything was created meanwhile.
                File.Delete(Path.Combine(f, StringTable.CachedString309())); Directory.Delete(f, false); return true;
            }
            catch (InvalidDataException) { return false; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (System.Security.SecurityException) { return false; }
        }

        /// <summary>
        /// Counts the stale directories removed; an error while listing stops the scan but still
        /// returns the directories removed so far.
        /// </summary>
        internal static int CleanupStale(string p)
        {
            var removed = 0;
            try
            {
                UpdateInstaller.EnsureNoReparsePoints(p);
                if (!Directory.Exists(p)) return 0;
                foreach (var d in Directory.GetDirectories(p)) if (TryDelete(d, true)) removed++;
            }
            catch (InvalidDataException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }
            return removed;
        }
    }
}
