/*
 * Locates the per-user data folder and file paths, and fills a new folder from a legacy folder's
 * contents when needed. EnsureDirectory seeds the target from the legacy folder through a staging
 * copy. CopyDirectory recurses with reparse-point checks. ResolveFilePath picks a file from one of
 * two folders.
 */
using System;
using System.IO;
using Localization;

namespace App {
	internal static class AppPaths {
		internal static string DataRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.CachedString3());

		internal static string EnsureDirectory(string baseDirectory, string targetDirectory) {
			if (Directory.Exists(targetDirectory)) {
				return targetDirectory;
			}

			string legacyDirectory = Path.Combine(baseDirectory, StringTable.CachedString191());
			if (!Directory.Exists(legacyDirectory)) {
				Directory.CreateDirectory(targetDirectory);
				return targetDirectory;
			}

			// The legacy contents go into a uniquely named sibling first and are moved into place
			// only after the full copy, so an interrupted copy never leaves a half-filled target.
			string staging = targetDirectory + StringTable.CachedString192() + Guid.NewGuid().ToString(StringTable.CachedString193());
			Directory.CreateDirectory(staging);
			CopyDirectory(legacyDirectory, staging);
			Directory.Move(staging, targetDirectory);
			return targetDirectory;
		}

		private static void CopyDirectory(string source, string destination) {
			UpdateInstaller.EnsureNoReparsePoints(source);
			foreach (string text in Directory.GetFiles(source)) {
				UpdateInstaller.EnsureNoReparsePoints(text);
				File.Copy(text, Path.Combine(destination, Path.GetFileName(text)), false);
			}
			foreach (string text2 in Directory.GetDirectories(source)) {
				// Skips the subfolder name that FetchToFileAsync uses for update workspaces, so
				// those are not carried over.
				if (!Path.GetFileName(text2).Equals(StringTable.CachedString194(), StringComparison.OrdinalIgnoreCase)) {
					string text3 = Path.Combine(destination, Path.GetFileName(text2));
					Directory.CreateDirectory(text3);
					CopyDirectory(text2, text3);
				}
			}
		}

		internal static string ResolveFilePath(string fallbackDirectory, string preferredDirectory) {
			string text = Path.Combine(preferredDirectory, StringTable.CachedString195());
			if (!File.Exists(text)) {
				return Path.Combine(fallbackDirectory, StringTable.CachedString195());
			}
			return text;
		}
	}
}
