/*
 * Derives a stable per-machine identity. CreateIdentity asks WMI for a hardware value, tries a
 * second class and property pair if that fails, and otherwise uses a GUID kept on disk by
 * LoadOrCreateId. The chosen value and a label of its source are hashed with SHA-256 and split
 * into the MacAddress and serial strings. The stored GUID is encrypted with DPAPI for the current
 * user using the shared entropy bytes, and every read passes through ReadSmallFile and ValidateId.
 */
namespace App
{
    internal sealed class DeviceIdentity
    {
        /// <summary>
        /// Extra DPAPI entropy used by both Protect and Unprotect; if these bytes change, id files
        /// written earlier can no longer be decrypted.
        /// </summary>
        private static readonly byte[] entropy = System.Text.Encoding.UTF8.GetBytes(Localization.StringTable.CachedString240());

        public string MacAddress { get; set; }

        public string serial { get; set; }

        public string source { get; set; }

        /// <summary>
        /// Returns the first result whose trimmed, upper-cased property value passes IsUsableMac,
        /// so the same filter applies to whatever property is requested. Any failure of the query
        /// is swallowed and yields CachedString18, the marker CreateIdentity tests before moving on
        /// to its next source.
        /// </summary>
        private static string QueryHardwareValue(string wmiClass, string property)
        {
            string value;
            try
            {
                using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(Localization.StringTable.CachedString211() + property + Localization.StringTable.CachedString212() + wmiClass))
                using (System.Management.ManagementObjectCollection results = searcher.Get())
                    foreach (System.Management.ManagementObject item in results)
                    using (item)
                    {
                        // Upper-casing here is what lets the 'F' check in IsUsableMac also reject
                        // lower-case input.
                        value = System.Convert.ToString(item[property]).Trim().ToUpperInvariant();
                        if (IsUsableMac(value))
                            return value;
                    }
            }
            catch
            {
            }

            return Localization.StringTable.CachedString18();
        }
        /// <summary>
        /// Rejects blank values and values made only of '0' or only of 'F' once two separator
        /// strings are removed, so twelve zeros or twelve Fs fail. It also rejects six table
        /// strings, which are compared against the unstripped input.
        /// </summary>
        internal static bool IsUsableMac(string mac)
        {
            if (string.IsNullOrWhiteSpace(mac))
                return false;
            string cleaned = mac.Replace(Localization.StringTable.CachedString213(), Localization.StringTable.CachedString18()).Replace(Localization.StringTable.CachedString50(), Localization.StringTable.CachedString18());
            return cleaned.Trim('0').Length > 0 && cleaned.Trim('F').Length > 0 && mac != Localization.StringTable.CachedString214() && mac != Localization.StringTable.CachedString215() && mac != Localization.StringTable.CachedString216() && mac != Localization.StringTable.CachedString217() && mac != Localization.StringTable.CachedString218() && mac != Localization.StringTable.CachedString219();
        }
        private static string ValidateId(string id)
        {
            System.Guid parsed;
            // The 36-character cap admits the hyphenated 8-4-4-4-12 form and the bare 32-digit
            // form, but a 38-character braced GUID fails even though TryParse accepts it.
            // Guid.Empty is refused as well.
            if (id == null || id.Length > 36 || !System.Guid.TryParse(id, out parsed) || parsed == System.Guid.Empty)
                throw new System.IO.InvalidDataException(Localization.StringTable.CachedString220());

            return id;
        }

        private static byte[] ReadSmallFile(string path)
        {
            System.IO.FileInfo info = new System.IO.FileInfo(path);
            // Refuses links or junctions, empty files and anything over 16 KiB before reading. A
            // missing file makes FileInfo.Length throw FileNotFoundException, an IOException that
            // LoadOrCreateId wraps.
            if (((info.Attributes & System.IO.FileAttributes.ReparsePoint) != 0) || info.Length < 1L || info.Length > 16384L)
                throw new System.IO.InvalidDataException(Localization.StringTable.CachedString221());

            return System.IO.File.ReadAllBytes(path);
        }

        private static string UnprotectId(byte[] data)
        {
            // CurrentUser scope means only the same Windows account can decrypt the data.
            byte[] plain = System.Security.Cryptography.ProtectedData.Unprotect(data, entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            try
            {
                // The strict encoding (throwOnInvalid true) raises DecoderFallbackException on
                // malformed bytes instead of substituting characters.
                return ValidateId(new System.Text.UTF8Encoding(false, true).GetString(plain));
            }
            finally
            {
                // Wipes the decrypted bytes whether validation succeeds or throws.
                System.Array.Clear(plain, 0, plain.Length);
            }
        }

        /// <summary>
        /// Returns a validated id. It reads the protected file when present; otherwise it migrates
        /// the legacy plain file or creates a new GUID, then stores that value encrypted.
        /// </summary>
        internal static string LoadOrCreateId(string directory)
        {
            string protectedPath = System.IO.Path.Combine(directory, Localization.StringTable.CachedString222());
            string legacyPath = System.IO.Path.Combine(directory, Localization.StringTable.CachedString223());
            try
            {
                System.IO.Directory.CreateDirectory(directory);
                if (System.IO.File.Exists(protectedPath))
                {
                    string existing = UnprotectId(ReadSmallFile(protectedPath));
                    // ReadSmallFile runs here only for its checks, so a legacy path that is a link
                    // or oversized throws and is not deleted.
                    if (System.IO.File.Exists(legacyPath)) { ReadSmallFile(legacyPath); System.IO.File.Delete(legacyPath); }
                    return existing;
                }

                // Legacy text is decoded strictly and stripped of a leading byte-order mark and
                // surrounding whitespace before validation.
                string id = System.IO.File.Exists(legacyPath) ? ValidateId(new System.Text.UTF8Encoding(false, true).GetString(ReadSmallFile(legacyPath)).TrimStart('\uFEFF').Trim()) : System.Guid.NewGuid().ToString(Localization.StringTable.CachedString193());
                byte[] plain = System.Text.Encoding.UTF8.GetBytes(id);
                byte[] protectedBytes;
                try { protectedBytes = System.Security.Cryptography.ProtectedData.Protect(plain, entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser); }
                finally { System.Array.Clear(plain, 0, plain.Length); }
                // Round-trip check that the encrypted bytes decrypt back to id before anything is
                // written to disk.
                if (UnprotectId(protectedBytes) != id)
                    throw new System.IO.InvalidDataException(Localization.StringTable.CachedString224());
                // The fresh GUID in the temporary name, together with FileMode.CreateNew, keeps
                // two writers from sharing one temp file.
                string tempPath = protectedPath + Localization.StringTable.CachedString225() + System.Guid.NewGuid().ToString(Localization.StringTable.CachedString193()) + Localization.StringTable.CachedString226();
                try
                {
                    using (System.IO.FileStream stream = new System.IO.FileStream(tempPath, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
                    {
                        stream.Write(protectedBytes, 0, protectedBytes.Length);
                        // Flush(true) pushes the bytes through to the disk before the rename.
                        stream.Flush(true);
                    }
                    // File.Move throws IOException if protectedPath already exists; the finally
                    // block then removes the leftover temp file.
                    System.IO.File.Move(tempPath, protectedPath);
                }
                finally { if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath); }
                // Reading the final file back confirms that what actually landed on disk decrypts
                // to the same id.
                string stored = UnprotectId(ReadSmallFile(protectedPath));
                if (stored != id)
                    throw new System.IO.InvalidDataException(Localization.StringTable.CachedString227());
                if (System.IO.File.Exists(legacyPath)) { ReadSmallFile(legacyPath); System.IO.File.Delete(legacyPath); }

                return stored;
            }
            catch (System.Exception ex)
            {
                // Only I/O, access, decoding, crypto and validation failures are wrapped into a
                // single InvalidDataException with the cause attached; any other exception
                // propagates unchanged.
                if (!(ex is System.Security.Cryptography.CryptographicException || ex is System.IO.IOException || ex is System.UnauthorizedAccessException || ex is System.Text.DecoderFallbackException || ex is System.IO.InvalidDataException))
                    throw;
                throw new System.IO.InvalidDataException(Localization.StringTable.CachedString228(), ex);
            }
        }

        /// <summary>
        /// Tries two WMI sources and then the stored id, recording in origin which source supplied
        /// value.
        /// </summary>
        public static DeviceIdentity CreateIdentity(string dataDirectory)
        {
            string value = QueryHardwareValue(Localization.StringTable.CachedString229(), Localization.StringTable.CachedString230());
            string origin = Localization.StringTable.CachedString231();
            if (value == Localization.StringTable.CachedString18()) { value = QueryHardwareValue(Localization.StringTable.CachedString232(), Localization.StringTable.CachedString233()); origin = Localization.StringTable.CachedString234(); }
            if (value == Localization.StringTable.CachedString18()) { origin = Localization.StringTable.CachedString235(); value = LoadOrCreateId(dataDirectory); }
            string hash;
            // Origin is part of the hashed text, so the same value obtained from different sources
            // yields different identities.
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                hash = System.BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Localization.StringTable.CachedString236() + origin + Localization.StringTable.CachedString237() + value))).Replace(Localization.StringTable.CachedString213(), Localization.StringTable.CachedString18());
            // MacAddress takes characters 0–23 of the hash text and serial takes characters 24–47,
            // so the two never share digest characters.
            return new DeviceIdentity { MacAddress = Localization.StringTable.CachedString238() + hash.Substring(0, 24), serial = Localization.StringTable.CachedString239() + hash.Substring(24, 24), source = origin };
        }
    }
}
