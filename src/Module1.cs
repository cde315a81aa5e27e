/*
 * Force-updates a desktop application in a fixed install folder by first killing its running
 * processes, then downloading an XML manifest and fetching each listed file into that folder.
 * Files are either downloaded directly or downloaded as gzip data and unpacked, with up to three
 * attempts per file. Manifest, parse or any download failure makes Main pause for a key and return
 * before the later steps. After a full success it adds a desktop shortcut if none exists and
 * starts the application's executable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Xml;

namespace SyleVia
{
    internal static class Module1
    {
        [STAThread]
        public static void Main()
        {
            Console.Title = "ZENMEZO Inventory Force Updater";
            Console.WriteLine("=====================================");
            Console.WriteLine(" ZENMEZO Inventory Force Updater Started");
            Console.WriteLine("=====================================");
            Console.WriteLine();

            // Created up front so later Path.Combine calls and the IsInsideFolder check have a
            // real base directory.
            string appPath = @"C:\ZENMEZO_Inventory"; // Enforce default install path
            if (!Directory.Exists(appPath))
            {
                Directory.CreateDirectory(appPath);
            }

            string exeName = "ZENMEZO_Inventory.exe";
            string exePath = Path.Combine(appPath, exeName);

            // Kill existing processes
            Console.WriteLine("Closing ZENMEZO_Inventory.exe...");
            // Matches by process name without the ".exe" suffix; each match gets up to 3000 ms to
            // exit after Kill, and a failure to kill only logs a warning.
            var processes = Process.GetProcessesByName("ZENMEZO_Inventory");
            foreach (var p in processes)
            {
                try
                {
                    p.Kill();
                    p.WaitForExit(3000);
                }
                catch(Exception ex)
                {
                    Console.WriteLine("Warning: Could not kill process -> " + ex.Message);
                }
            }
            // Pauses one more second after all kills before any files are touched.
            Thread.Sleep(1000);

            // Update manifest URL
            string updateUrl = "http://updates.vendor.example/ZENMEZO/update.xml";
            string updateContent = "";

            Console.WriteLine("Fetching update information...");
            try
            {
                // Sets the protocols process-wide, so it also applies to every WebClient created
                // later in the file loop.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                using (var client = new WebClient())
                {
                    updateContent = client.DownloadString(updateUrl);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error fetching update.xml: " + ex.Message);
                Console.WriteLine("Press any key to exit...");
                Console.ReadKey();
                return;
            }

            // Parse XML and download
            try
            {
                XmlDocument doc = new XmlDocument();
                // Malformed XML throws here and is reported by the outer catch as a parse error.
                doc.LoadXml(updateContent);

                bool compressionEnabled = false;
                XmlNode compNode = doc.SelectSingleNode("//FileCompression");
                // Compression is on only when the first FileFileCompression element anywhere in
                // the document holds "true" in any letter case; a missing element leaves it off.
                if (compNode != null && compNode.InnerText.ToLower() == "true")
                {
                    compressionEnabled = true;
                }

                XmlNodeList files = doc.SelectNodes("//File");
                int total = files.Count;
                int current = 0;
                int failed = 0;

                Console.WriteLine($"Found {total} files to update (Compression: {compressionEnabled}).");
                Console.WriteLine();

                foreach (XmlNode node in files)
                {
                    // Counted before the empty-name check, so skipped entries still advance the
                    // [n/total] progress numbers.
                    current++;
                    // A missing attribute becomes an empty string; only an empty Name skips the
                    // entry, while an empty ServerPath or InstallPath is still used.
                    string fileName = node.Attributes["Name"] != null ? node.Attributes["Name"].Value : "";
                    string serverPath = node.Attributes["ServerPath"] != null ? node.Attributes["ServerPath"].Value : "";
                    string installPath = node.Attributes["InstallPath"] != null ? node.Attributes["InstallPath"].Value : "";

                    if (fileName == "") continue;

                    // Build URLs
                    string remoteUrl = $"http://updates.vendor.example/ZENMEZO{serverPath}/{fileName}".Replace("\\", "/");
                    if (compressionEnabled)
                    {
                        remoteUrl += ".zip";
                    }

                    // Determine correct local target
                    string localDir = installPath.Replace("%AppPath%", appPath).Replace("/", "\\");
                    string localFile = Path.Combine(localDir, fileName);
                    string tempPath = localFile + ".zip";
                    string newPath = localFile + ".new";

                    // Entries whose resolved target falls outside the install folder are skipped
                    // and not counted as failures.
                    if (!IsInsideFolder(appPath, localFile))
                    {
                        Console.WriteLine($"[{current}/{total}] Skipping {fileName}: target is outside {appPath}");
                        continue;
                    }

                    if (!Directory.Exists(localDir))
                    {
                        Directory.CreateDirectory(localDir);
                    }

                    // Download
                    Console.WriteLine($"[{current}/{total}] Downloading {fileName}...");
                    // Allows three attempts in total, one second apart; retryCount reaching 0
                    // marks the file as failed.
                    int retryCount = 3;
                    while (retryCount > 0)
                    {
                        try
                        {
                            using (var client = new WebClient())
                            {
                                if (compressionEnabled)
                                {
                                    // The archive lands next to the target as "name.zip" and is
                                    // unpacked as a gzip stream into "name.new" before replacing
                                    // the real file.
                                    client.DownloadFile(remoteUrl, tempPath);

                                    using (FileStream inFile = new FileStream(tempPath, FileMode.Open, FileAccess.Read))
                                    {
                                        using (GZipStream decompressStream = new GZipStream(inFile, CompressionMode.Decompress))
                                        {
                                            using (FileStream outFile = new FileStream(newPath, FileMode.Create, FileAccess.Write))
                                            {
                                                decompressStream.CopyTo(outFile);
                                            }
                                        }
                                    }
                                    // The old file is deleted first because File.Move throws if
                                    // the destination already exists.
                                    if (File.Exists(localFile)) File.Delete(localFile);
                                    File.Move(newPath, localFile);
                                    File.Delete(tempPath);
                                }
                                else
                                {
                                    client.DownloadFile(remoteUrl, localFile);
                                }
                            }
                            break; // Success
                        }
                        catch (Exception dlEx)
                        {
                            retryCount--;
                            if (compressionEnabled)
                            {
                                // Removes partial temp output before retrying; File.Delete does
                                // not throw for a file that is absent.
                                File.Delete(tempPath);
                                File.Delete(newPath);
                            }
                            if (retryCount == 0) Console.WriteLine($"   Failed to download {fileName}: {dlEx.Message}");
                            else
                            {
                                Console.WriteLine($"   Retry downloading {fileName}...");
                                Thread.Sleep(1000);
                            }
                        }
                    }
                    if (retryCount == 0) failed++;
                }

                Console.WriteLine();
                // Any single failed file stops the run here, so no shortcut is made and nothing is
                // launched.
                if (failed > 0)
                {
                    Console.WriteLine($"Update failed: {failed} of {total} files could not be downloaded.");
                    Console.WriteLine("Press any key to exit...");
                    Console.ReadKey();
                    return;
                }
                Console.WriteLine("Update completed successfully!");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error parsing update information: " + ex.Message);
                Console.WriteLine("Press any key to exit...");
                Console.ReadKey();
                return;
            }

            // Create Desktop Shortcut
            string desktopShortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "ZENMEZO_Inventory.lnk");
            // An existing shortcut is left untouched, even if it points elsewhere.
            if (!File.Exists(desktopShortcutPath))
            {
                try
                {
                    Console.WriteLine("Creating desktop shortcut...");
                    // Late-bound COM through the WScript.Shell ProgID; any failure only logs and
                    // the launch step still runs.
                    dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                    dynamic shortcut = shell.CreateShortcut(desktopShortcutPath);
                    shortcut.TargetPath = exePath;
                    shortcut.WorkingDirectory = appPath;
                    shortcut.Save();
                    Console.WriteLine("Shortcut created.");
                }
                catch(Exception ex)
                {
                    Console.WriteLine("Failed to create shortcut: " + ex.Message);
                }
            }

            // Start target EXE
            Console.WriteLine("Starting ZENMEZO_Inventory.exe...");
            // The launch step runs whenever the update succeeded, but the executable itself may
            // not have been in the manifest.
            if (File.Exists(exePath))
            {
                try
                {
                    Process.Start(exePath);
                }
                catch(Exception ex)
                {
                    Console.WriteLine("Could not launch ZENMEZO_Inventory.exe: " + ex.Message);
                    Console.WriteLine("Press any key to exit...");
                    Console.ReadKey();
                }
            }
            else
            {
                Console.WriteLine("Warning: ZENMEZO_Inventory.exe not found at " + exePath);
                Console.WriteLine("Press any key to exit...");
                Console.ReadKey();
            }

            Thread.Sleep(2000); // Let the launch do its thing before exiting
        }

        private static bool IsInsideFolder(string baseDir, string path)
        {
            // The trailing separator stops sibling folders matching: with base "C:\App" the root
            // is "C:\App\", so "C:\App\bin\a.dll" passes while "C:\App2\a.dll" fails.
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath collapses ".." segments first, so "C:\App\..\x" becomes "C:\x" and is
            // rejected.
            string full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
