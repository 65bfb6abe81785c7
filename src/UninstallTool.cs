/*
 * Removes an installation whose folder is read from the InstallLocation value of the machine
 * uninstall entry, reporting progress 0–100 on EventProgress. Uninstall first counts up to 20 in
 * 50 ms steps, then deletes shortcuts, machine and user registry entries, and finally files. The
 * files share the range 20 to 99, followed by a final 100. File deletion first ends processes
 * started from the folder's executables and retries a locked file after ending the process started
 * from it. InstallTool calls it with true before each install, which suppresses the post-uninstall
 * page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Setup.Utilites.Tracing;
using System.Threading;
using Enum = Setup.Utilites.Tracing.Enum;
using EventCategory = Setup.Utilites.Tracing.Enum.EventCategory;

namespace Setup.Utilites
{
    //https://stackoverflow.com/questions/8868388/check-if-a-process-is-running-which-was-started-from-a-specific-folder
    internal class UninstallTool
    {
        /// <summary>
        /// Created lazily under _lockInit by Instance.
        /// </summary>
        private static UninstallTool _instance;
        /// <summary>
        /// Cached folder. Only a non-empty value stays cached, so a failed or empty registry read
        /// is repeated on the next access.
        /// </summary>
        private string installPath;

        /// <summary>
        /// Receives readable messages: each file about to be deleted and errors from ending
        /// processes.
        /// </summary>
        public event Action<string> EventLog;
        public event Action<double> EventProgress;

        public string InstallPath
        {
            get
            {
                if (string.IsNullOrEmpty(installPath))
                {
                    try
                    {
                        // OpenKey returns null for a missing key, so the ?. chain yields null for
                        // an absent entry; an exception also leaves the path null.
                        var reg = WRegistry.Open(RegistryHive.LocalMachine).OpenKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ChillShot AI");
                        installPath = reg?.GetValue("InstallLocation")?.ToString();
                    }
                    catch (Exception)
                    { }
                }
                return installPath;
            }
        }

        private UninstallTool()
        {
        }

        public static UninstallTool Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockInit)
                    {
                        if (_instance == null)
                        {
                            _instance = new UninstallTool();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Progress value where file deletion begins: the opening count-up climbs to it, and
        /// DeleteInstallPath spreads 20–99 across the files.
        /// </summary>
        double deleteFilesStartProgress = 20;
        /// <summary>
        /// Shortcuts and registry entries are removed before files; those steps catch their own
        /// errors, so a failure in one does not stop the next.
        /// </summary>
        public void Uninstall(bool isUninstallBeforeInstall)
        {
            LogMessage.Write("uninstalling......");
            LogMessage.Write("uninstall path: " + InstallPath);
            // With no recorded or existing folder, nothing is removed, but progress still runs
            // 0–99 with random 1–49 ms pauses, and 100 is never raised on this path.
            if (string.IsNullOrEmpty(InstallPath) || !Directory.Exists(InstallPath))
            {
                for (int i = 0; i < 100; i++)
                {
                    Thread.Sleep(new Random().Next(1, 50));
                    EventProgress?.Invoke(i);
                }
                return;
            }

            double progress = 0;
            // About one second (20 × 50 ms), raising 1 through 20.
            while (progress < deleteFilesStartProgress)
            {
                Thread.Sleep(50);
                ++progress;
                EventProgress?.Invoke(progress);
            }
            LogMessage.Write("delete shortcut......");
            DeleteLnk();
            LogMessage.Write("remove registry......");
            DeleteRegistry();
            DeleteUserRegistry(@"SOFTWARE\Classes");
            LogMessage.Write("delete files......");
            DeleteInstallPath();
            LogMessage.Write("uninstall finished");

            if (!isUninstallBeforeInstall)
            {
                URLTool.OpenUrl(LanguageTool.GetResourceString("URL_Uninstalled"));
            }
        }

        private void DeleteLnk()
        {
            try
            {
                // The empty middle segment adds nothing; this removes the all-users start menu
                // folder with both shortcuts.
                DeleteDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "", "ChillShot AI"));
                // The desktop shortcut is removed from both the user and the all-users desktop,
                // since installation may have used either.
                DeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "ChillShot AI.lnk"));
                DeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "ChillShot AI.lnk"));
            }
            catch (Exception ex)
            {
                LogMessage.Write("delete lnk: " + ex.Message);
                TracingUserAction.Instance.SubmitAction(EventCategory.Uninstall_SW, Enum.EventAction.Exception, "lnk:" + ex.Message);
            }
        }

        /// <summary>
        /// Recursive delete; a missing folder is skipped.
        /// </summary>
        private void DeleteDirectory(string path)
        {
            if (!Directory.Exists(path))
                return;
            Directory.Delete(path, true);
        }

        /// <summary>
        /// Removes the product key, the uninstall entry, compatibility-layer values keyed by full
        /// executable paths, the current user's auto-start value and image context-menu verbs. All
        /// of this shares one try block, so the first exception skips the rest.
        /// </summary>
        private void DeleteRegistry()
        {
            try
            {
                var registry = WRegistry.Open(RegistryHive.LocalMachine);
                var regKey = registry.OpenKey(@"SOFTWARE\");
                regKey?.DeleteSubKeyTree("ChillShot AI");
                regKey = registry.OpenKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                regKey?.DeleteSubKeyTree("ChillShot AI");
                regKey = registry.OpenKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers");
                regKey?.DeleteValue(Path.Combine(InstallPath, "ChillShot AI.exe"));
                regKey?.DeleteValue(Path.Combine(InstallPath, "uninstall.exe"));

                registry = WRegistry.Open(RegistryHive.CurrentUser);
                regKey = registry.OpenKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
                regKey?.DeleteValue("ChillShot AI");

                // right menu
                List<string> uploadMenuExt = new List<string>();
                uploadMenuExt.Add("png");
                uploadMenuExt.Add("jpg");
                uploadMenuExt.Add("jpeg");
                foreach (string ext in uploadMenuExt)
                {
                    // In the current user's hive; for png, jpg and jpeg, verb keys ending in 1, 2
                    // and 3 are removed, and missing ones are ignored.
                    regKey = registry.OpenKey(@"Software\Classes\SystemFileAssociations\." + ext + @"\shell");
                    for (int i = 1; i < 4; i++)
                    {
                        regKey?.DeleteSubKeyTree(string.Format("ChillShot AI{0}", i));
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage.Write("delete registry: " + ex.Message);
                TracingUserAction.Instance.SubmitAction(EventCategory.Uninstall_SW, Enum.EventAction.Exception, "registry:" + ex.Message);
            }
        }

        /// <summary>
        /// Removes the URL protocol key that InstallTool.WriteUserRegistry creates under the same
        /// parent.
        /// </summary>
        private void DeleteUserRegistry(string name)
        {
            try
            {
                var reg = WRegistry.Open(RegistryHive.CurrentUser).OpenKey(name);
                reg?.DeleteSubKeyTree("com.calrivio." + "ChillShot AI".ToLower() + ".oauthredirecturl");
            }
            catch (Exception ex)
            {
                LogMessage.Write("delete user registry: " + ex.Message);
                TracingUserAction.Instance.SubmitAction(EventCategory.Uninstall_SW, Enum.EventAction.Exception, "registry: " + ex.Message);
            }
        }

        private void DeleteInstallPath()
        {
            if (string.IsNullOrEmpty(InstallPath) || !Directory.Exists(InstallPath))
            {
                return;
            }
            CheckRunningExe();

            var files = Directory.GetFiles(InstallPath, "*.*", SearchOption.AllDirectories);
            LogMessage.Write($"delete file count: {files.Count()}");
            // Starts at 20, and each file adds (99 − 20) / count: 79 files give 1 per file, ending
            // at 99, cast to int before raising. With no files the division yields infinity, but
            // the loop does not run and only 100 is raised.
            double progress = deleteFilesStartProgress;
            double perFileNeedProgress = (99 - deleteFilesStartProgress) / files.Count();
            foreach (var file in files)
            {
                // A file that cannot be deleted is retried once, and only if a process started
                // from it was ended.
                if (DeleteFile(file))
                {
                }
                else if (KillProcess(file))
                {
                    DeleteFile(file);
                }
                progress += perFileNeedProgress;
                EventProgress?.Invoke((int)progress);
            }
            EventProgress?.Invoke(100);
            Thread.Sleep(new Random().Next(1000, 2000));
            try
            {
                // The recursive delete after the 1–2 s pause clears subfolders and any file left
                // behind.
                Directory.Delete(InstallPath, true);
            }
            catch (Exception ex)
            {
                TracingUserAction.Instance.SubmitAction(EventCategory.Uninstall_SW, Enum.EventAction.Exception, "delete file:" + ex.Message);
            }
        }

        private void CheckRunningExe()
        {
            foreach (var file in Directory.GetFiles(InstallPath, "*.exe", SearchOption.AllDirectories))
            {
                KillProcess(file);
            }
        }

        /// <summary>
        /// Ends every other process started from this executable. Returns true only if at least one
        /// was ended and none failed; non-exe files and executables with no matching process return
        /// false. The current process is skipped, so a setup running from inside the folder does
        /// not end itself, and the first failing Kill stops the loop.
        /// </summary>
        private bool KillProcess(string file)
        {
            bool isCompleted = false;
            try
            {
                int currentProcessId = Process.GetCurrentProcess().Id;
                // Check if it's an exe
                if (file.EndsWith(".exe"))
                {
                    Process[] prs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(file)).Where(p => IsStartedFrom(p, file)).ToArray();
                    List<int> ids = new List<int>();
                    foreach (Process pr in prs)
                    {
                        // ids keeps a process id already ended in this call from being ended
                        // again.
                        if (pr.Id != currentProcessId && ids.FirstOrDefault(p => p == pr.Id) == 0)
                        {
                            try
                            {
                                pr.Kill();
                                ids.Add(pr.Id);
                                isCompleted = true;
                            }
                            catch (Exception ex)
                            {
                                EventLog?.Invoke(ex.Message);
                                isCompleted= false;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage.Write("end <" + Path.GetFileNameWithoutExtension(file) + ">: " + ex.Message);
            }
            return isCompleted;
        }

        /// <summary>
        /// Compares the process's main module path with the full path of file, ignoring case; a
        /// process whose modules cannot be read counts as not matching.
        /// </summary>
        internal static bool IsStartedFrom(Process process, string file)
        {
            try
            {
                return string.Equals(process.MainModule.FileName, Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Raises the log message before trying. A file already gone counts as deleted, and any
        /// error is logged and returns false.
        /// </summary>
        private bool DeleteFile(string file)
        {
            EventLog?.Invoke("Deleted: " + file);
            bool isCompleted = false;
            try
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
                isCompleted= true;
            }
            catch (Exception ex)
            {
                LogMessage.Write("delete <" + file + ">: " + ex.Message);
            }
            return isCompleted;
        }

        private static readonly object _lockInit = new object();
    }
}
