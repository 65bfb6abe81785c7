/*
 * Runs the installation on one shared instance. DownloadInstall settles the target folder, ends
 * processes started from it and empties it, then gets the 7z archive from an embedded resource or
 * by download. It then removes any earlier install through UninstallTool, extracts the archive,
 * copies in the uninstaller, writes registry entries and shortcuts, starts the installed program
 * and closes the setup window. InstallPath always reads through InstallParameter, so setting
 * InstallParameter.InstallPath redirects every later step. Download, offline extraction and
 * scaled-down uninstall progress all feed the same EventProgress, and a failed download or
 * extraction ends in InstallFailed.
 */
using IWshRuntimeLibrary;
using Setup.Utilites.Tracing;
using Setup.ViewModel.Install;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using File = System.IO.File;
using Microsoft.Win32;
using Setup.View.Install;
using Enum = Setup.Utilites.Tracing.Enum;
using EventCategory = Setup.Utilites.Tracing.Enum.EventCategory;

namespace Setup.Utilites
{
    internal class InstallTool
    {
        /// <summary>
        /// Share of the overall bar given to the uninstall step: an uninstall report of 50 becomes
        /// 5.
        /// </summary>
        private const double uninstallProgress = 0.1;
        /// <summary>
        /// Created lazily under _lockInit by Instance.
        /// </summary>
        private static InstallTool _instance;

        /// <summary>
        /// Raised with a percentage from the download, the offline resource copy or the uninstall
        /// step.
        /// </summary>
        public event Action<double> EventProgress;

        /// <summary>
        /// There is no backing field: every read follows InstallParameter.InstallPath, so
        /// reassigning that value inside DownloadInstall changes the folder used by all later
        /// steps.
        /// </summary>
        private string InstallPath => InstallParameter.InstallPath;
        /// <summary>
        /// Kept so CancelInstall can reach a running download; it stays null for offline setups.
        /// </summary>
        private DownloadManager downloadManager;

        /// <summary>
        /// Private, so Instance is the only way in; because there is only one instance, the
        /// uninstall progress handler is attached once per process.
        /// </summary>
        private InstallTool()
        {
            InstallParameter = new InstallParameter();
            UninstallTool.Instance.EventProgress += Uninstall_EventProgress;
        }

        public static InstallTool Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both passed the outer test from each
                // building one.
                if (_instance == null)
                {
                    lock (_lockInit)
                    {
                        if (_instance == null)
                        {
                            _instance = new InstallTool();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// The caller fills this in before DownloadInstall runs; the private setter keeps the
        /// object itself from being replaced.
        /// </summary>
        public InstallParameter InstallParameter { get; private set; }

        /// <summary>
        /// Blocks through download, extraction and process starts, and sends its UI work through
        /// Application.Current.Dispatcher, so it can run on a worker thread. isRetry is only
        /// logged.
        /// </summary>
        public void DownloadInstall(bool isRetry)
        {
            LogMessage.Write("installing......");
            LogMessage.Write($"retry install: {isRetry}");

            bool isSuccess = false;
            // Installs always go into a dedicated product subfolder: a chosen folder such as
            // C:\Tools becomes C:\Tools\<product>, while a path already ending in that name is
            // kept.
            if (!InstallPath.EndsWith("ChillShot AI"))
            {
                InstallParameter.InstallPath = Path.Combine(InstallPath, "ChillShot AI");
            }
            try
            {
                // Creating the folder here also tests that the chosen location can be written to
                // before anything else happens.
                Directory.CreateDirectory(InstallPath);
            }
            catch (UnauthorizedAccessException)
            {
                // Without rights to the chosen location, falls back to the per-user Programs
                // folder under LocalApplicationData. This second CreateDirectory has no handler,
                // so an exception here propagates to the caller.
                InstallParameter.InstallPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ChillShot AI");
                Directory.CreateDirectory(InstallPath);
            }
            catch (Exception ex)
            {
                LogMessage.Write($"create path <{InstallPath}> exception: {ex}");
                // Any other error, such as a malformed path or a missing drive, falls back to the
                // configured default location and reports the exception.
                InstallParameter.InstallPath = SoftwareConfig.Instance.DefaultInstallPath;
                TracingUserAction.Instance.SubmitAction(EventCategory.Install_SW, Enum.EventAction.Exception, "create install folder: " + ex.Message);
                Directory.CreateDirectory(InstallPath);
            }

            LogMessage.Write("install path: " + InstallParameter.InstallPath);

            // Must run after the folder is final and before extraction, because it ends processes
            // started from executables in that folder and deletes its files.
            CheckRunningExe();

            // Fixed temp location shared by the offline and download paths; the File.Exists test
            // after both paths checks exactly this path.
            string zip7StorePath = Path.Combine(Path.GetTempPath(), "Install", "ChillShot AI.7z");

            if (SoftwareConfig.IsOfflineSetup)
            {
                Random random = new Random();
                Directory.CreateDirectory(Path.GetDirectoryName(zip7StorePath));
                // The embedded archive is named with the product name in lower case, and Windows
                // matches file names without regard to case, so File.Exists on zip7StorePath still
                // finds it. Fractions become percentages capped at 99, and each chunk is followed
                // by a random 100–499 ms pause.
                ReleaseResource("ChillShot AI".ToLower() + ".7z", Path.GetDirectoryName(zip7StorePath), (p) =>
                {
                    EventProgress?.Invoke(Math.Min(99, p * 100));
                    Thread.Sleep(random.Next(100, 500));
                });
                // Set true whether or not the resource was found; the File.Exists check below
                // decides whether an archive is really there.
                isSuccess = true;
                LogMessage.Write("offline install 7z path: " + zip7StorePath);
            }
            else
            {
                isSuccess = true;
                try
                {
                    LogMessage.Write("download 7z......");
                    // Assigned before the download starts so CancelInstall can stop it.
                    downloadManager = new DownloadManager();
                    var url = downloadManager.DownLoadURL();
                    // A null or empty URL means there is no download source: the failure view is
                    // shown and nothing else runs.
                    if (string.IsNullOrEmpty(url))
                    {
                        LogMessage.Write("can not get download url");
                        InstallFailed();
                        return;
                    }
                    TracingUserAction.Instance.SubmitAction(EventCategory.Install_SW, Enum.EventAction.Start_Download, url);
                    LogMessage.Write("download from: " + url);
                    // DownloadProgress forwards the percentage; the returned flag, together with
                    // the file's existence, decides whether installation continues.
                    isSuccess = downloadManager.DownloadFile(url, zip7StorePath, DownloadProgress);
                    LogMessage.Write($"download completed: {isSuccess}");
                }
                catch (Exception ex)
                {
                    // A download-failed event and a generic exception event are both submitted
                    // before the failure view is shown.
                    LogMessage.Write("download 7z exception: " + ex.Message);
                    TracingUserAction.Instance.SubmitAction(EventCategory.Install_SW, Enum.EventAction.Download_Failed, ex.ToString());
                    TracingUserAction.Instance.SubmitAction(EventCategory.Install_SW, Enum.EventAction.Exception, "download: " + ex.Message);
                    InstallFailed();
                    return;
                }
            }

            if (isSuccess && File.Exists(zip7StorePath))
            {
                // Removes the earlier installation recorded in the registry, with its shortcuts,
                // registry entries and folder; true suppresses the post-uninstall page. Its
                // progress arrives here scaled by uninstallProgress.
                UninstallTool.Instance.Uninstall(true);
                // Recreated because the uninstall step deletes this folder when it is the recorded
                // install location.
                Directory.CreateDirectory(InstallPath);
                // 7z.exe is written next to the setup executable so it is present before
                // extraction; an existing copy is kept unchanged.
                ReleaseResource("7z.exe", AppDomain.CurrentDomain.BaseDirectory);
                // logo.ico is the file the DisplayIcon registry value points to.
                ReleaseResource("logo.ico", InstallPath);

                LogMessage.Write("extracting 7z......");
                var zip = new ZIP.ZIP_7z();
                // No result is returned; success is judged by whether the main executable exists
                // afterwards.
                zip.DeCompress(zip7StorePath, InstallPath, ProcessWindowStyle.Hidden);
                if (File.Exists(Path.Combine(InstallPath, "ChillShot AI.exe")))
                {
                    var installUninstallExePath = Path.Combine(InstallPath, "uninstall.exe");
                    try
                    {
                        // The running setup is copied in as uninstall.exe, which the uninstall
                        // registry entry and the start menu shortcut launch. File.Copy does not
                        // overwrite, so an existing file makes it throw, and that error is
                        // ignored.
                        File.Copy(SoftwareConfig.StartupPath, installUninstallExePath);
                    }
                    catch (Exception)
                    {
                    }
                    TracingUserAction.Instance.SubmitAction(EventCategory.Install_SW, Enum.EventAction.Download_Successful, "");
                    // Both steps catch their own errors, so a failure in either still lets the
                    // program start.
                    WriteRegistry();
                    CreateShortcut();
                    TracingUserAction.Instance.SubmitAction(EventCategory.Install_SW, Enum.EventAction.Install_Finished, "");
                    try
                    {
                        // The archive is deleted only after a successful install; the failure
                        // paths leave it in temp.
                        File.Delete(zip7StorePath);
                    }
                    catch (Exception ex)
                    {
                        TracingUserAction.Instance.SubmitAction(EventCategory.Install_SW, Enum.EventAction.Exception, "delete 7z: " + ex.Message);
                    }

                    TracingUserAction.Instance.SubmitAction(EventCategory.Install_SW, Enum.EventAction.Start_Application, "");
                    try
                    {
                        LogMessage.Write("startup......");
                        Process.Start(Path.Combine(InstallPath, "ChillShot AI.exe"));
                        // Opens a localized post-install page; OpenUrl does nothing for an empty
                        // string.
                        URLTool.OpenUrl(LanguageTool.GetResourceString("URL_Installed"));
                    }
                    catch (Exception ex)
                    {
                        TracingUserAction.Instance.SubmitAction(EventCategory.Install_SW, Enum.EventAction.Start_Application_Failed, ex.Message);
                        TracingUserAction.Instance.SubmitAction(EventCategory.Install_SW, Enum.EventAction.Exception, "start app: " + ex.Message);
                    }

                    // The main window must be closed on the UI thread, hence the dispatcher.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Application.Current.MainWindow.Close();
                    });
                }
                else
                {
                    TracingUserAction.Instance.SubmitAction(EventCategory.Install_SW, Enum.EventAction.Install_Failed, "extract failed");
                    InstallFailed();
                }
            }
            else
            {
                TracingUserAction.Instance.SubmitAction(EventCategory.Install_SW, Enum.EventAction.Download_Failed, "");
                InstallFailed();
            }
        }

        /// <summary>
        /// Maps uninstall progress 0–100 onto 0–10 of the overall bar.
        /// </summary>
        private void Uninstall_EventProgress(double progress)
        {
            EventProgress?.Invoke(progress * uninstallProgress);
        }

        /// <summary>
        /// Copies an embedded manifest resource into targetFolder under the same file name,
        /// reporting the fraction of bytes written from 0 to 1. Returns false if no resource name
        /// ends with "." + name or its stream is null, and returns true without writing if the
        /// destination exists. For a 50 MB resource whose reads fill the 20 MB buffer, progress
        /// receives 0.4, 0.8 and 1.0.
        /// </summary>
        private bool ReleaseResource(string name, string targetFolder, Action<double> progress = null)
        {
            //Get the resource name (so you don't have to hard code it)
            //Requires the filename passed to this method to be unique.
            string res = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames().FirstOrDefault(p => p.EndsWith("." + name));
            if (res == null)
                return false;
            //Get the file from embedded resource.
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(res);
            if (s == null)
                return false;
            //Making destination path
            string destPath = Path.Combine(targetFolder, name);
            // An existing file is kept unchanged and counts as success, and no progress is
            // reported for it.
            if (File.Exists(destPath))
            {
                s.Dispose();
                return true;
            }
            //Saving file to destination path
            using (s)
            using (FileStream wr = new FileStream(destPath, FileMode.CreateNew, FileAccess.ReadWrite))
            {
                //initializing buffer stream.
                byte[] buffer = new byte[20 * 1024 * 1024];
                int read = 0;
                double totalRead = 0;
                while (true)
                {
                    read = s.Read(buffer, 0, buffer.Length);
                    //If file ended, break out of the loop.
                    if (read == 0)
                        break;

                    wr.Write(buffer, 0, read);
                    totalRead += read;

                    // A manifest resource stream knows its Length up front, so this fraction
                    // reaches 1.0 on the last chunk.
                    progress?.Invoke(totalRead / s.Length);
                }
            }
            return true;
        }

        /// <summary>
        /// Switches to the UI thread and replaces the main window's content with the failure view
        /// and its view model.
        /// </summary>
        private void InstallFailed()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                InstallFailedView installFailedView = new InstallFailedView();
                installFailedView.DataContext = new InstallFailedViewModel();
                CacheTool.GetMainWindowViewModel().SwitchView(installFailedView);
            });
        }

        /// <summary>
        /// Only the percentage is used; byte count and speed are ignored.
        /// </summary>
        private void DownloadProgress(double percent, long bytesReceived, double speed, string speedText)
        {
            EventProgress.Invoke(percent);
        }

        /// <summary>
        /// The desktop shortcut is optional and is first tried on the all-users desktop; if that
        /// throws, it goes on the current user's desktop instead. Start menu entries for the
        /// program and the uninstaller go into an all-users Programs subfolder. Errors are only
        /// reported and do not stop the install.
        /// </summary>
        private void CreateShortcut()
        {
            try
            {
                LogMessage.Write("create shortcut......");

                if (InstallParameter.IsCreateDesktopShortcut)
                {
                    try
                    {
                        CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                               Path.Combine(InstallPath, "ChillShot AI.exe"), "ChillShot AI", "");
                    }
                    catch (Exception ex)
                    {
                        // An exception from this fallback is caught by the outer handler, which
                        // also skips the start menu entries.
                        CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                               Path.Combine(InstallPath, "ChillShot AI.exe"), "ChillShot AI", "");
                        TracingUserAction.Instance.SubmitAction(EventCategory.Install_SW, Enum.EventAction.Exception, "common desktop: " + ex.Message);
                    }
                }
                string menuPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "ChillShot AI");
                // The program shortcut carries a description; the uninstaller shortcut below gets
                // none.
                CreateShortcut(menuPath,
                               Path.Combine(InstallPath, "ChillShot AI.exe"), "ChillShot AI", "ChillShot AI");
                CreateShortcut(menuPath,
                               Path.Combine(InstallPath, "uninstall.exe"), "ChillShot AI Uninstall", "");
            }
            catch (Exception ex)
            {
                TracingUserAction.Instance.SubmitAction(EventCategory.Install_SW, Enum.EventAction.Install_Failed, "create shortcut");
                TracingUserAction.Instance.SubmitAction(EventCategory.Install_SW, Enum.EventAction.Exception, "shortcut: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a .lnk file through the Windows Script Host shell object.
        /// </summary>
        private void CreateShortcut(string folder, string target, string name, string description = "")
        {
            // The start menu subfolder may not exist yet.
            Directory.CreateDirectory(folder);
            WshShell shell = new WshShell();
            string path = Path.Combine(folder, name + ".lnk");
            IWshShortcut shortcut = shell.CreateShortcut(path) as IWshShortcut;
            shortcut.TargetPath = target;
            shortcut.Description = description;
            // Working directory and icon both come from the target executable.
            shortcut.WorkingDirectory = Path.GetDirectoryName(target);
            //常规运行方式
            shortcut.WindowStyle = 1;
            shortcut.IconLocation = target;
            shortcut.Save();
        }

        /// <summary>
        /// Writes the current user's URL protocol handler, the machine-wide install directory, the
        /// installed-programs entry and, optionally, an auto-start value. Everything shares one try
        /// block, so the first error skips the remaining writes and is only reported.
        /// </summary>
        private void WriteRegistry()
        {
            try
            {
                LogMessage.Write("write registry......");
                WriteUserRegistry("SOFTWARE\\Classes");

                var registry = WRegistry.Open(Microsoft.Win32.RegistryHive.LocalMachine);
                var software = registry.OpenOrCreateKey("SOFTWARE\\ChillShot AI");
                software.SetValue("Install_Dir", InstallPath, RegistryValueKind.String);

                // UninstallTool reads InstallLocation from this entry to find the folder on the
                // next run.
                var uninstall = registry.OpenOrCreateKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ChillShot AI");
                uninstall.SetValue("DisplayName", "ChillShot AI");
                uninstall.SetValue("Publisher", "");
                uninstall.SetValue("DisplayVersion", SoftwareConfig.GAVersion);
                // NoModify and NoRepair set to 1 leave only the uninstall action for this entry.
                uninstall.SetValue("NoModify", 1, RegistryValueKind.DWord);
                uninstall.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                uninstall.SetValue("DisplayIcon", InstallPath + "\\logo.ico");
                // Quotes keep spaces in the folder path intact; the trailing uninstall argument is
                // passed to the copied setup executable.
                uninstall.SetValue("UninstallString", "\"" + InstallPath + "\\uninstall.exe\" uninstall");
                uninstall.SetValue("InstallLocation", InstallPath);
                uninstall.SetValue("HelpLink", "https://www.vendor.example/support/guide/screenshot");
                uninstall.SetValue("URLInfoAbout", "https://www.vendor.example/about-us");
                uninstall.SetValue("URLUpdateInfo", "https://www.vendor.example/");

                // auto start
                if (InstallParameter.IsAutoStart)
                {
                    // Auto start is written to the current user's Run key, even though the entries
                    // above are machine-wide.
                    var runRegistry = WRegistry.Open(RegistryHive.CurrentUser).OpenOrCreateKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
                    string exePath = Path.Combine(InstallParameter.InstallPath, "ChillShot AI.exe");
                    // Removing the value first is harmless when it is absent, because DeleteValue
                    // checks for it.
                    runRegistry.DeleteValue("ChillShot AI");
                    runRegistry.SetValue("ChillShot AI", "\"" + exePath + "\"");
                }
            }
            catch (Exception ex)
            {
                TracingUserAction.Instance.SubmitAction(EventCategory.Install_SW, Enum.EventAction.Install_Failed, "write registry");
                TracingUserAction.Instance.SubmitAction(EventCategory.Install_SW, Enum.EventAction.Exception, "registry: " + ex.Message);
            }
        }

        /// <summary>
        /// Registers a custom URL scheme under the given key of the current user's hive. The empty
        /// "URL Protocol" value marks the key as a URL protocol, and the command passes the whole
        /// invoked URL to the program as a quoted "%1".
        /// </summary>
        private void WriteUserRegistry(string name)
        {
            string protocol = "com.calrivio." + "ChillShot AI".ToLower() + ".oauthredirecturl";
            var protocolKey = WRegistry.Open(RegistryHive.CurrentUser).OpenOrCreateKey(name + "\\" + protocol);
            protocolKey.SetValue("", "URL:" + protocol);
            protocolKey.SetValue("URL Protocol", "");
            protocolKey.OpenOrCreateKey("shell\\open\\command").SetValue("", "\"" + Path.Combine(InstallPath, "ChillShot AI.exe") + "\" \"%1\"");
        }

        /// <summary>
        /// Ends processes started from each executable in the folder tree, then deletes every file
        /// and logs any that fail. Top-level subfolders are then removed without recursion, so only
        /// empty ones go, and errors there are ignored.
        /// </summary>
        private void CheckRunningExe()
        {
            foreach (var file in Directory.GetFiles(InstallPath, "*.exe", SearchOption.AllDirectories))
            {
                StopProcess(Path.GetFileNameWithoutExtension(file), file);
            }
            // Listed after the processes are ended; the 800 ms pause gives them time to release
            // their files, and it is skipped when the folder is empty.
            var files = Directory.GetFiles(InstallPath, "*.*", SearchOption.AllDirectories);
            if (files.Length > 0)
            {
                Thread.Sleep(800);
            }
            foreach (var file in files)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    LogMessage.Write("delete <" + file + ">: " + ex.Message);
                }
            }
            foreach (var directory in Directory.GetDirectories(InstallPath, "", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    Directory.Delete(directory);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Ends processes with this executable's name whose main module path equals file, so
        /// programs with the same name elsewhere keep running. A process that cannot be ended is
        /// logged and skipped.
        /// </summary>
        private void StopProcess(string name, string file)
        {
            foreach (var process in Process.GetProcessesByName(name).Where(p => UninstallTool.IsStartedFrom(p, file)))
            {
                try
                {
                    process.Kill();
                }
                catch (Exception ex)
                {
                    LogMessage.Write("end <" + name + ">: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Does nothing before an online download starts, because downloadManager is still null.
        /// </summary>
        internal void CancelInstall()
        {
            downloadManager?.Cancel();
        }
        /// <summary>
        /// Static readonly, so it is initialized before Instance can first lock on it.
        /// </summary>
        private static readonly object _lockInit = new object();
    }
}
