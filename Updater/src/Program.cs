/*
 * Updates an installed application from the command line, showing a small progress window while it
 * works. It takes a process id, an application folder and an updater folder, holds an exclusive
 * lock on the updater folder, and checks the signed manifest against the embedded public key. It
 * accepts only a version newer than the installed one, waits for the running process to exit, and
 * applies the package under a named mutex. It then updates matching registry entries, writes the
 * version marker and starts the application. Exit code 0 means success; any exception shows an
 * error box and returns 1.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using ae;

namespace Updater
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            using (Form form = new Form { Text = Messages.A(), ClientSize = new Size(420, 85), FormBorderStyle = FormBorderStyle.FixedDialog, ControlBox = false, StartPosition = FormStartPosition.CenterScreen })
            {
                Label status = new Label { Left = 18, Top = 18, Width = 390, Height = 28, Text = Messages.a() };
                form.Controls.Add(status);
                // No message loop is started with Application.Run, so each DoEvents call is what
                // lets the window paint and the status label refresh while the work below blocks
                // the UI thread.
                form.Show();
                Application.DoEvents();
                try
                {
                    // The arguments must be, in order, the id of the process to wait for, the
                    // application folder and the updater folder.
                    if (args.Length != 3) throw new ArgumentException(Messages.B());
                    int processId = int.Parse(args[0]);
                    string applicationDir = Path.GetFullPath(args[1]);
                    string updaterDir = Path.GetFullPath(args[2]);
                    // Both folders and all their ancestors are rejected if any of them is a
                    // reparse point, before anything is read from them.
                    PackageInstaller.CheckPathSafety(applicationDir);
                    PackageInstaller.CheckPathSafety(updaterDir);
                    // The lock is held until the application has been started, which covers every
                    // later step. AcquireInstallLock retries for about five seconds before giving
                    // up.
                    using (InstallFolders.AcquireInstallLock(updaterDir))
                    {
                        // Manifest fields can only be used after this returns, because
                        // VerifyManifest checks the signature before it parses the payload.
                        PackageManifest manifest = PackageInstaller.VerifyManifest(File.ReadAllText(Path.Combine(updaterDir, Messages.b())), PackageInstaller.ReadEmbeddedText());
                        if (new Version(manifest.version) <= AssemblyName.GetAssemblyName(Path.Combine(applicationDir, Messages.C())).Version) throw new InvalidDataException(Messages.c());
                        try
                        {
                            // GetProcessById throws ArgumentException when no such process is
                            // running, so a process that has already exited is treated as done. A
                            // process still running after 30 seconds aborts the update.
                            using (Process process = Process.GetProcessById(processId)) if (!process.WaitForExit(30000)) throw new IOException(Messages.D());
                        }
                        catch (ArgumentException) { }
                        bool createdNew;
                        using (Mutex mutex = new Mutex(true, Messages.d(), out createdNew))
                        {
                            // This throw comes before the try block, so ReleaseMutex is only
                            // reached when this instance owns the mutex.
                            if (!createdNew) throw new IOException(Messages.E());
                            try
                            {
                                status.Text = Messages.e() + manifest.version + Messages.F();
                                Application.DoEvents();
                                // The step passed to the callback is the number of files copied so
                                // far, starting at 1.
                                PackageInstaller.ApplyUpdate(Path.Combine(updaterDir, Messages.f()), applicationDir, updaterDir, manifest, step => { status.Text = Messages.e() + manifest.version + Messages.ad() + step; Application.DoEvents(); });
                            }
                            finally { mutex.ReleaseMutex(); }
                        }
                        try
                        {
                            // Each of the two subkeys is opened writable under the same prefix,
                            // and a subkey that does not exist is skipped.
                            foreach (string name in new[] { Messages.G(), Messages.g() })
                            {
                                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Messages.H() + name, true))
                                {
                                    if (key == null) continue;
                                    string location = Convert.ToString(key.GetValue(Messages.h(), ""));
                                    // The registry entry is updated only when its stored location
                                    // resolves to this application folder. Registry errors and a
                                    // stored location that is not a valid path do not fail an
                                    // update that has already been applied.
                                    if (location != "" && Path.GetFullPath(location).TrimEnd('\\').Equals(applicationDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) key.SetValue(Messages.i(), manifest.version);
                                }
                            }
                        }
                        catch (SecurityException) { } catch (UnauthorizedAccessException) { } catch (IOException) { } catch (ArgumentException) { } catch (NotSupportedException) { }
                        // TryDeleteInstall later reads this marker. It requires the same prefix
                        // and parses a version from the text that follows the first ten
                        // characters.
                        File.WriteAllText(Path.Combine(updaterDir, "update-version.txt"), Messages.j() + manifest.version);
                        // The application is started directly, with no arguments and with its own
                        // folder as the working directory.
                        ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(applicationDir, Messages.C()), "") { WorkingDirectory = applicationDir, UseShellExecute = false };
                        Process.Start(startInfo);
                        return 0;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure ends here, including an AggregateException from an incomplete
                    // rollback, and the application is not relaunched.
                    MessageBox.Show(Messages.K() + ex.Message, Messages.A(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return 1;
                }
            }
        }
    }
}
