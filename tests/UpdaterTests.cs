/*
 * TempFolderTests gives each test instance its own folder under the temp path, deleted on dispose,
 * plus helpers that build zip packages. UpdaterTests uses these to exercise PackageInstaller and
 * InstallFolders. It signs manifest envelopes with RSA keys, checks that unsafe relative paths and
 * packages are refused, installs a package and checks the backup, forces a copy failure to test
 * rollback, and tests which install folders may be deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using ae;
using Updater;
using Xunit;

namespace Tests
{
    /// <summary>A temporary folder per test, and the package helpers both test files use.</summary>
    public abstract class TempFolderTests : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "upd-tests-" + Guid.NewGuid().ToString("N"));
        protected TempFolderTests() { Directory.CreateDirectory(Root); }
        /// <summary>
        /// Only IOException is ignored during cleanup; any other failure while deleting propagates
        /// out of Dispose.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }

        // An assembly of known version serves as the package's main assembly.
        internal static readonly string NewAssembly = typeof(FactAttribute).Assembly.Location;
        /// <summary>
        /// The xUnit assembly's version is what the app's assembly must report after an install.
        /// </summary>
        internal static readonly string NewVersion = AssemblyName.GetAssemblyName(NewAssembly).Version.ToString();

        /// <summary>
        /// Path.Combine drops Root when a part is already absolute, so Dir(dir, "staging", "deep")
        /// with an absolute dir creates the folder inside dir.
        /// </summary>
        protected string Dir(params string[] parts) { string d = Path.Combine(Root, Path.Combine(parts)); Directory.CreateDirectory(d); return d; }

        /// <summary>Writes a zip of name/content pairs: content is a file to copy, bytes, or an int Unix mode for an empty entry.</summary>
        protected string Zip(string name, params object[] entries)
        {
            string file = Path.Combine(Root, name);
            using (ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Create))
                for (int i = 0; i < entries.Length; i += 2)
                {
                    // A string value copies that file into the entry; a byte array is written into
                    // a new entry; an int leaves the entry empty. A name ending in "/" with empty
                    // bytes makes a folder entry.
                    ZipArchiveEntry entry = entries[i + 1] is string path ? zip.CreateEntryFromFile(path, (string)entries[i]) : zip.CreateEntry((string)entries[i]);
                    if (entries[i + 1] is byte[] data) using (Stream s = entry.Open()) s.Write(data, 0, data.Length);
                    // The Unix mode goes into the upper 16 bits of the external attributes; the
                    // symlink case passes 0xA1FF, whose type bits mark a symbolic link.
                    if (entries[i + 1] is int mode) entry.ExternalAttributes = mode << 16;
                }
            return file;
        }

        protected static byte[] Bytes(string text) { return Encoding.UTF8.GetBytes(text); }
    }

    public class UpdaterTests : TempFolderTests
    {
        /// <summary>
        /// The keys are static and shared by all tests; one key signs the envelope, and a mismatch
        /// with OtherKey must fail verification.
        /// </summary>
        static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(1024), OtherKey = new RSACryptoServiceProvider(1024);

        /// <summary>
        /// SHA-256 of the whole file as upper-case hex with no dashes.
        /// </summary>
        static string Sha(string file) { using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(File.ReadAllBytes(file))).Replace("-", ""); }

        static string Envelope(RSACryptoServiceProvider signer, string version, string package)
        {
            var serializer = new JavaScriptSerializer();
            // The payload is the JSON manifest of version, URL, hash and size, and the signature
            // covers exactly these bytes.
            byte[] payload = Bytes(serializer.Serialize(new { version, packageUrl = "https://example.invalid/p.zip", sha256 = Sha(package), size = new FileInfo(package).Length }));
            // SignData with the SHA-256 OID gives a PKCS#1 v1.5 signature over the payload; both
            // parts are base64 inside an outer JSON object.
            return serializer.Serialize(new { manifest = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signer.SignData(payload, CryptoConfig.MapNameToOID("SHA256"))) });
        }

        [Fact]
        public void Install_SignedPackageReplacesAppFilesAndKeepsBackup()
        {
            string app = Dir("app"), updater = Dir("upd");
            File.WriteAllText(Path.Combine(app, Messages.C()), "old");
            string package = Zip("p.zip", Messages.C(), NewAssembly, "data/", new byte[0], "data/new.txt", Bytes("new"));
            PackageManifest manifest = PackageInstaller.VerifyManifest(Envelope(Key, NewVersion, package), Key.ToXmlString(false));
            var steps = new List<int>();

            // steps.Add collects every progress step the installer reports; a complete install
            // reports 1 then 2.
            PackageInstaller.ApplyUpdate(package, app, updater, manifest, steps.Add);

            Assert.Equal(NewVersion, AssemblyName.GetAssemblyName(Path.Combine(app, Messages.C())).Version.ToString());
            Assert.Equal("new", File.ReadAllText(Path.Combine(app, "data", "new.txt")));
            // The replaced file's old content is kept under the updater folder's backup directory.
            Assert.Equal("old", File.ReadAllText(Path.Combine(updater, "backup", Messages.C())));
            Assert.Equal(new[] { 1, 2 }, steps);
        }

        [Fact]
        public void VerifyManifest_RefusesSignatureOfAnotherKey()
        {
            string package = Zip("p.zip", Messages.C(), NewAssembly);
            // A valid signature from the wrong key must be refused just like a corrupt one.
            Assert.Throws<InvalidDataException>(() => PackageInstaller.VerifyManifest(Envelope(OtherKey, NewVersion, package), Key.ToXmlString(false)));
        }

        [Theory]
        [InlineData("")]
        [InlineData("/etc/x")]
        [InlineData("a//b")]
        [InlineData("a/../b")]
        [InlineData("./a")]
        [InlineData("a./b")]
        [InlineData("a /b")]
        [InlineData("a/b\0")]
        [InlineData("sub/Com1")]
        [InlineData("_UPDATE/x")]
        [InlineData("Updater.exe")]
        [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa")]
        public void NormalizeRelativePath_RefusesUnsafeNames(string path)
        {
            // Refused forms include empty, rooted, doubled separator, dot segments, trailing dot
            // or space in a segment, NUL, the reserved Windows device name Com1, two specific
            // names, and an overlong name.
            Assert.Throws<InvalidDataException>(() => PackageInstaller.NormalizeRelativePath(path));
        }

        [Theory]
        [InlineData("a/../b", true)]
        [InlineData("../x", false)]
        [InlineData("../app2/x", false)]
        public void ResolveInside_KeepsPathsUnderRoot(string relative, bool inside)
        {
            // "a/../b" resolves to root/b; "../app2/x" resolves beside root, in a folder whose
            // name only begins with "app", and is still refused.
            string root = Path.Combine(Root, "app");
            if (inside) Assert.Equal(Path.Combine(root, "b"), PackageInstaller.ResolveInside(root, relative));
            else Assert.Throws<InvalidDataException>(() => PackageInstaller.ResolveInside(root, relative));
        }

        [Theory]
        [InlineData("duplicate")]
        [InlineData("symlink")]
        [InlineData("no main assembly")]
        public void ExtractPackage_RefusesUnsafePackages(string kind)
        {
            // The duplicate names differ only by case, and the last case leaves out the file named
            // by Messages.C().
            string package = kind == "duplicate" ? Zip("p.zip", Messages.C(), NewAssembly, "a.txt", Bytes("1"), "A.TXT", Bytes("2"))
                : kind == "symlink" ? Zip("p.zip", Messages.C(), NewAssembly, "link", 0xA1FF)
                : Zip("p.zip", "a.txt", Bytes("1"));
            Assert.Throws<InvalidDataException>(() => PackageInstaller.ExtractPackage(package, Dir("stage")));
        }

        [Fact]
        public void ApplyUpdate_RollsBackWhenACopyFails()
        {
            string app = Dir("app"), updater = Dir("upd");
            File.WriteAllText(Path.Combine(app, Messages.C()), "old");
            // A plain file named "sub" blocks the folder that sub/x.txt needs, so the copy fails
            // after both steps have been reported.
            File.WriteAllText(Path.Combine(app, "sub"), "a file where the package needs a folder");
            string package = Zip("p.zip", Messages.C(), NewAssembly, "new.txt", Bytes("new"), "sub/x.txt", Bytes("x"));
            // The manifest is built by hand with matching hash and size, so the signature check is
            // skipped.
            var manifest = new PackageManifest { version = NewVersion, size = new FileInfo(package).Length, sha256 = Sha(package) };
            var steps = new List<int>();

            Assert.Throws<IOException>(() => PackageInstaller.ApplyUpdate(package, app, updater, manifest, steps.Add));

            Assert.Equal(new[] { 1, 2 }, steps);
            // Rollback restores the old content and removes the file that had already been copied
            // in.
            Assert.Equal("old", File.ReadAllText(Path.Combine(app, Messages.C())));
            Assert.False(File.Exists(Path.Combine(app, "new.txt")));
        }

        // Marker kinds: none, a verified marker (the prefix padded to the 10 characters that
        // Substring(10) skips), the same behind another first character, and the same followed by
        // spaces to over 128 bytes (Trim would otherwise accept it).
        [Theory]
        [InlineData(false, true, "verified", false, false)]
        [InlineData(true, true, "none", false, false)]
        [InlineData(true, true, "foreign", false, false)]
        [InlineData(true, true, "oversize", false, false)]
        [InlineData(true, true, "verified", false, true)]
        [InlineData(true, false, "none", true, false)]
        [InlineData(true, false, "none", false, true)]
        public void TryDeleteInstall_DeletesOnlyVerifiedGuidFolders(bool guidName, bool requireVerification, string marker, bool backup, bool deleted)
        {
            string dir = Dir(guidName ? Guid.NewGuid().ToString("D") : "not-a-guid");
            // A nested file makes the deletion recursive; deletion requires the folder name to be
            // a GUID.
            File.WriteAllText(Path.Combine(Dir(dir, "staging", "deep"), "f.txt"), "x");
            if (backup) Dir(dir, "backup");
            string prefix = Messages.j();
            string verified = prefix + new string('0', Math.Max(0, 10 - prefix.Length)) + "1.2.3.4";
            string text = marker == "verified" ? verified : marker == "foreign" ? (char)(prefix[0] + 1) + verified : verified + new string(' ', 130);
            if (marker != "none") File.WriteAllText(Path.Combine(dir, "update-version.txt"), text);

            // Without verification, a backup folder prevents deletion; with verification, only the
            // verified marker allows it.
            Assert.Equal(deleted, InstallFolders.TryDeleteInstall(dir, requireVerification));
            Assert.Equal(deleted, !Directory.Exists(dir));
        }
    }
}
