/*
 * Installs a signed update package into an application folder and manages the per-install updater
 * folders. VerifyManifest checks an RSA SHA-256 signature over the manifest bytes and then
 * validates the version, size, hash and URL. ApplyUpdate checks the package size and hash, then
 * extracts the zip into a staging folder under strict path rules. It copies each file into place
 * after backing up any file it replaces, and on failure restores the copied files in reverse
 * order. InstallFolders gives exclusive access to an updater folder through a lock file, and it
 * deletes GUID-named folders once their marker or state shows they are finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using ae;

namespace Updater
{
    /// <summary>
    /// The property names are lowercase because JavaScriptSerializer matches them to the JSON keys
    /// of the signed payload.
    /// </summary>
    internal sealed class PackageManifest
    {
        public string version { get; set; }
        public string packageUrl { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
    }

    internal static class PackageInstaller
    {
        /// <summary>
        /// 1 GiB, which is 1,073,741,824 bytes, is the upper bound on the size declared in the
        /// manifest.
        /// </summary>
        internal const long MaxPackageBytes = 1024L * 1024L * 1024L;
        /// <summary>
        /// Returns the XML text of the RSA public key that VerifyManifest imports.
        /// </summary>
        internal static string ReadEmbeddedText()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TelbeRen.Updater.update-public-key.xml"))
            using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd();
        }
        /// <summary>
        /// The envelope is a JSON object with base64 strings under "manifest" and "signature". The
        /// signature covers the raw payload bytes, so nothing in the payload is parsed until
        /// verification succeeds. A missing key makes the dictionary indexer throw.
        /// </summary>
        internal static PackageManifest VerifyManifest(string json, string publicKeyXml)
        {
            if (json.Length > 64 * 1024) throw new InvalidDataException("Update manifest is too large");
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, string> envelope = serializer.Deserialize<Dictionary<string, string>>(json);
            byte[] payload = Convert.FromBase64String(envelope["manifest"]);
            byte[] signature = Convert.FromBase64String(envelope["signature"]);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // The key is imported only for this check and is not saved to a key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKeyXml);
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("Update signature verification failed");
            }
            // The encoder throws on invalid UTF-8 instead of substituting replacement characters,
            // so malformed signed bytes are rejected.
            PackageManifest manifest = serializer.Deserialize<PackageManifest>(new UTF8Encoding(false, true).GetString(payload));
            // Build and Revision must both be present, so the version has four parts, as in
            // 1.2.3.4. The comparison with the extracted assembly version in ApplyUpdate relies on
            // this. The size must lie between 1 byte and 1 GiB, and the hash must be 64 hex
            // characters.
            Version version; if (manifest == null || !Version.TryParse(manifest.version, out version) || version.Build < 0 || version.Revision < 0 || manifest.size <= 0 || manifest.size > MaxPackageBytes || !Regex.IsMatch(manifest.sha256 ?? "", "^[A-Fa-f0-9]{64}$")) throw new InvalidDataException("Invalid update manifest");
            // The URL is only validated here, and the parsed Uri is discarded.
            ParseDownloadUri(manifest.packageUrl); return manifest;
        }
        internal static Uri ParseDownloadUri(string value)
        {
            Uri uri; if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || (uri.Scheme != "https" && uri.Scheme != "file") || uri.UserInfo != "" || value.Length > 8192) throw new InvalidDataException("Invalid package URL");
            return uri;
        }
        internal static void VerifyPackageHash(string file, PackageManifest manifest)
        {
            // The size is compared first, so a wrong-sized file is rejected without being hashed.
            if (new FileInfo(file).Length != manifest.size) throw new InvalidDataException("Update package size mismatch");
            // BitConverter gives uppercase hex pairs joined by dashes. With the dashes removed
            // this is 64 characters, and it is compared without regard to case because the
            // manifest may use lowercase.
            using (FileStream stream = File.OpenRead(file)) using (SHA256 sha = SHA256.Create()) if (!BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").Equals(manifest.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update package hash mismatch");
        }
        /// <summary>
        /// Turns a zip entry name using forward slashes into a relative Windows path. For example,
        /// lib/a.dll becomes lib\a.dll, and one trailing slash on a directory entry is dropped.
        /// </summary>
        internal static string NormalizeRelativePath(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Contains("\0") || path.Length > 220 || path.StartsWith("/")) throw new InvalidDataException("Invalid archive path");
            string[] parts = path.TrimEnd('/').Split('/');
            // Every segment must be non-empty, not a dot segment, not end in a dot or space, and
            // not be a reserved device name. Segments with characters that file names cannot
            // contain are rejected, so a name like C:x or a\b fails. A doubled slash produces an
            // empty segment.
            foreach (string part in parts) if (part == "" || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", RegexOptions.IgnoreCase)) throw new InvalidDataException("Unsafe archive path");
            // Nothing may be placed under a top-level _update folder or over the running updater's
            // own file name.
            if (parts[0].Equals("_update", StringComparison.OrdinalIgnoreCase) || parts[0].Equals(Path.GetFileName(Assembly.GetExecutingAssembly().Location), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Protected archive path");
            return Path.Combine(parts);
        }
        internal static string ResolveInside(string root, string relative)
        {
            // Appending the separator to the root stops a sibling such as C:\app2 from matching a
            // root of C:\app, and GetFullPath resolves any remaining dot segments before the
            // comparison.
            string rootInfo = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; string destination = Path.GetFullPath(Path.Combine(root, relative));
            if (!destination.StartsWith(rootInfo, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Archive path escapes destination");
            return destination;
        }
        internal static void CheckPathSafety(string path)
        {
            // Walks from the full path up through each ancestor until GetDirectoryName returns
            // null at the root. Components that do not exist yet are skipped, and any existing one
            // that is a reparse point throws.
            for (string current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current)) if ((Directory.Exists(current) || File.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Update path contains a symbolic link");
        }
        internal static List<string> ExtractPackage(string file, string destination)
        {
            // The name set ignores case, so A.dll and a.dll count as duplicates, as Windows would
            // treat them.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); List<string> result = new List<string>(); long total = 0; bool main = false;
            using (ZipArchive archive = ZipFile.OpenRead(file))
            {
                // Caps the package at 5000 entries, directory entries included.
                if (archive.Entries.Count > 5000) throw new InvalidDataException("Too many update files");
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // The high 16 bits of the external attributes hold a Unix mode, and a
                    // file-type value of 0xA000 marks a symbolic link.
                    string relative = NormalizeRelativePath(entry.FullName); if (!names.Add(relative) || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000) throw new InvalidDataException("Unsafe archive entry");
                    // The declared uncompressed lengths of all entries may total at most 2 GiB.
                    total += entry.Length; if (total > 2147483648L) throw new InvalidDataException("Update uncompressed size is too large");
                    // Entries ending in a slash are directories. They are validated and counted
                    // but not written; their folders come from the files inside them.
                    if (!entry.FullName.EndsWith("/"))
                    {
                        // ExtractToFile does not overwrite, so a file already present in staging
                        // throws. Only file paths are returned, in archive order, and these become
                        // the copy list for ApplyUpdate.
                        string target = ResolveInside(destination, relative); CheckPathSafety(target); Directory.CreateDirectory(Path.GetDirectoryName(target)); entry.ExtractToFile(target, false); result.Add(relative); if (relative.Equals(Messages.C(), StringComparison.OrdinalIgnoreCase)) main = true;
                    }
                }
            }
            if (!main) throw new InvalidDataException("Update package does not contain the main assembly");
            return result;
        }
        /// <summary>
        /// The staged files are checked in full before anything in the application folder changes.
        /// These checks cover the hash, the extracted assembly version and a reparse check on every
        /// destination, so most rejections leave the installed files untouched.
        /// </summary>
        internal static void ApplyUpdate(string packageFile, string applicationDir, string updaterDir, PackageManifest manifest, Action<int> progress = null)
        {
            VerifyPackageHash(packageFile, manifest); CheckPathSafety(applicationDir); CheckPathSafety(updaterDir);
            string stage = Path.Combine(updaterDir, "staging"); string backup = Path.Combine(updaterDir, "backup");
            Directory.CreateDirectory(stage); Directory.CreateDirectory(backup); List<string> files = ExtractPackage(packageFile, stage);
            // The version is read from the staged file's metadata and must equal the manifest
            // version exactly.
            if (AssemblyName.GetAssemblyName(Path.Combine(stage, Messages.C())).Version != new Version(manifest.version)) throw new InvalidDataException("Extracted version does not match the manifest");
            foreach (string item in files) CheckPathSafety(ResolveInside(applicationDir, item));
            List<string> done = new List<string>(); HashSet<string> backedUp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                int count = 0;
                foreach (string item in files)
                {
                    string current = ResolveInside(applicationDir, item); string previous = ResolveInside(backup, item);
                    Directory.CreateDirectory(Path.GetDirectoryName(current));
                    // The backup copy does not overwrite, so an existing file in the backup folder
                    // throws and triggers the rollback below. Only items recorded in backedUp are
                    // restored from a backup.
                    if (File.Exists(current)) { Directory.CreateDirectory(Path.GetDirectoryName(previous)); File.Copy(current, previous, false); backedUp.Add(item); }
                    // The item is recorded before its copy starts, so a file whose copy fails
                    // partway is still rolled back.
                    done.Add(item); File.Copy(ResolveInside(stage, item), current, true); if (progress != null) progress(++count);
                }
            }
            catch
            {
                List<Exception> rollbackErrors = new List<Exception>();
                // Rollback runs in reverse copy order. Replaced files are restored from the
                // backup, and files that did not exist before are deleted. Each error is collected
                // so that one failure does not stop the remaining restores.
                foreach (string item in ((IEnumerable<string>)done).Reverse()) { try { string current = ResolveInside(applicationDir, item); if (backedUp.Contains(item)) File.Copy(ResolveInside(backup, item), current, true); else if (File.Exists(current)) File.Delete(current); } catch (Exception e) { rollbackErrors.Add(e); } }
                // The backup folder is left in place when rollback is incomplete. TryDeleteInstall
                // skips an install that still has a backup folder.
                if (rollbackErrors.Count > 0) throw new AggregateException("Update failed and rollback was incomplete. Previous files are preserved in " + backup, rollbackErrors);
                // When rollback fully succeeds, the original exception is rethrown unchanged.
                throw;
            }
        }
    }

    internal static class InstallFolders
    {
        internal static FileStream OpenInstallLock(string updaterRoot)
        {
            PackageInstaller.CheckPathSafety(updaterRoot); Directory.CreateDirectory(updaterRoot); string lockFile = Path.Combine(updaterRoot, "updater.lock"); PackageInstaller.CheckPathSafety(lockFile);
            // The open stream is the lock itself. FileShare.None makes any second open fail with
            // IOException until this stream is disposed.
            return new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        internal static FileStream AcquireInstallLock(string updaterRoot)
        {
            // This makes up to 51 attempts with 100 ms pauses between them, about five seconds in
            // total, before the last IOException is rethrown. Other exceptions, such as a
            // reparse-point rejection, propagate at once.
            for (int attempt = 0; ; attempt++) { try { return OpenInstallLock(updaterRoot); } catch (IOException) { if (attempt >= 50) throw; Thread.Sleep(100); } }
        }
        /// <summary>
        /// Recurses depth first and adds each child folder after its contents, so the folder list
        /// is ordered deepest first and non-recursive deletes can run in that order.
        /// </summary>
        private static void GatherFiles(string directory, List<string> files, List<string> directories)
        {
            PackageInstaller.CheckPathSafety(directory);
            foreach (string file in Directory.GetFiles(directory)) { PackageInstaller.CheckPathSafety(file); files.Add(file); }
            foreach (string child in Directory.GetDirectories(directory)) { GatherFiles(child, files, directories); directories.Add(child); }
        }
        internal static bool TryDeleteInstall(string directory, bool requireVerification)
        {
            try
            {
                // Only a folder whose name is a GUID in hyphenated "D" format is considered;
                // anything else returns false without touching it.
                directory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar); Guid id; if (!Guid.TryParseExact(Path.GetFileName(directory), "D", out id) || !Directory.Exists(directory)) return false;
                // Opening the folder's lock fails with IOException while another updater holds it,
                // so a folder that is in use is skipped.
                PackageInstaller.CheckPathSafety(directory); FileStream oldLock = OpenInstallLock(directory);
                try
                {
                    string marker = Path.Combine(directory, "update-version.txt"); PackageInstaller.CheckPathSafety(marker);
                    if (requireVerification)
                    {
                        if (!File.Exists(marker) || new FileInfo(marker).Length > 128) return false;
                        string verified = File.ReadAllText(marker).Trim(); Version updaterVersion;
                        if (!verified.StartsWith(Messages.j(), StringComparison.Ordinal) || !Version.TryParse(verified.Substring(10), out updaterVersion)) return false;
                    }
                    else if (Directory.Exists(Path.Combine(directory, "backup"))) return false;
                    string poisonToken = Path.Combine(directory, "poison-cleanup.lock"); PackageInstaller.CheckPathSafety(poisonToken);
                    // The token is opened exclusively and closed at once. If another process holds
                    // it, the IOException makes this method return false.
                    if (File.Exists(poisonToken)) { using (FileStream token = new FileStream(poisonToken, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
                    List<string> files = new List<string>(), childDirectories = new List<string>();
                    GatherFiles(directory, files, childDirectories);
                    // The marker and the lock file are kept at this stage. The marker is deleted
                    // last, so an interrupted cleanup leaves a folder that still passes
                    // verification on a later run.
                    foreach (string file in files) if (!file.Equals(marker, StringComparison.OrdinalIgnoreCase) && !file.Equals(Path.Combine(directory, "updater.lock"), StringComparison.OrdinalIgnoreCase)) { PackageInstaller.CheckPathSafety(file); File.Delete(file); }
                    foreach (string child in childDirectories) { PackageInstaller.CheckPathSafety(child); Directory.Delete(child, false); }
                    if (File.Exists(marker)) File.Delete(marker);
                }
                finally { oldLock.Dispose(); }
                // The lock file and the folder can only be deleted after the lock stream is
                // disposed. The folder delete is non-recursive and fails if anything remains.
                File.Delete(Path.Combine(directory, "updater.lock")); Directory.Delete(directory, false); return true;
            }
            catch (InvalidDataException) { return false; } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; } catch (SecurityException) { return false; }
        }
        /// <summary>
        /// Returns how many install folders were removed. Verification is always required here, and
        /// an error while listing stops the scan but keeps the count reached so far.
        /// </summary>
        internal static int DeleteStaleInstalls(string updaterRoot)
        {
            int removed = 0;
            try { PackageInstaller.CheckPathSafety(updaterRoot); if (!Directory.Exists(updaterRoot)) return 0; foreach (string child in Directory.GetDirectories(updaterRoot)) if (TryDeleteInstall(child, true)) removed++; }
            catch (InvalidDataException) { } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (SecurityException) { }
            return removed;
        }
    }
}
