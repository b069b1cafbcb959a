using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using FileScanning;
using FileWatching;
using Csis.Utilities;
using Belrabex.Utilities.Configuration.DebugFlags;
using SyriVio.lib;
using log4net;

namespace ServiceHost {
    /// <summary>
    /// Entry point. It cleans the install folder, starts watching, and then runs the Windows
    /// service only if every startup deletion succeeded.
    /// </summary>
    internal static class ServiceBootstrap {
        #region Fields
        private static readonly List<string> _listOfSuspiciousFilePaths = new List<string>();
        private static bool _deleteProcessSuccesful = true;
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion


        #region Methods
        private static void Main() {
            // Setup log
            Log4NetSetup.Setup("AlvelioClientTrayApp", false);
            DebugFlagsCtrl.UseRegistryDebugFlags();

            // Garbage Memory Collection
            MemoryCleaner.MinimizeFootprint();

            
            // Figure out the service's install path
            try {

                // Get assembly path for the executing assembly
                string assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (assemblyDirectory == null)
                    throw new ArgumentNullException("Couldn't retrieve assembly directory");

                // Log
                Logger.DebugFormat("Agent Service install path is {0}", assemblyDirectory);

                // Delete suspicious files already present in the install folder
                CheckAndDeleteSuspiciousFilesInAllFolders(assemblyDirectory);

                                
                // Monitor the parent of the agent folder for new suspicious files added to the file system

                Logger.Debug("Setting up file system monitoring ...");
                // Watching starts at the parent of the install folder with subfolders included, so
                // the install folder is covered as well. At a drive root with no parent, the
                // install folder itself is watched.
                DirectoryInfo dir = new DirectoryInfo(assemblyDirectory);
                if (dir.Parent != null)
                    assemblyDirectory = dir.Parent.FullName;
                WatchAgentDirectory(assemblyDirectory);

                Logger.Debug("Done setting up file monitoring");

                // Can the thing then be started?
                if (_deleteProcessSuccesful) {
                    Logger.Debug("Creating user process controller instance and calling BeginWatchingForAndStartUserProcessWhenUserLogsOn");
                    ServiceBase[] servicesToRun = new ServiceBase[] { new SyriVio.SyriVio() };
                    ServiceBase.Run(servicesToRun);
                } else {
                    Logger.Debug("ActiveUserProcessController controller was not created because s_stopAgent is true");
                }

            } catch (Exception ex) {
                // Any failure during setup ends here, and Main returns without ever running the
                // service.
                Logger.Debug(ex.ToString());
            }
        }

        /// <summary>
        /// Checks and deletes suspicious files in all folders.
        /// </summary>
        /// <param name="directoryPath">The directory path.</param>
        private static void CheckAndDeleteSuspiciousFilesInAllFolders(string directoryPath) {
            // Hook in event handler
            SuspiciousFileScanner.SuspiciousFileDetected += SuspiciousFileDetectedHandler;

            // Check files
            SuspiciousFileScanner.ScanDirectory(directoryPath, "*");

            // If we have old files to delete, let's do them now
            if (_listOfSuspiciousFilePaths.Count > 0)
                Logger.WarnFormat("Found and to be deleted {0} suspicious files ...", _listOfSuspiciousFilePaths.Count);

            // Stops at the first failed deletion. The flag then stays false and Main skips
            // ServiceBase.Run; files after that one are left in place.
            foreach (var filePath in _listOfSuspiciousFilePaths) {
                _deleteProcessSuccesful = Delete(filePath);
                if (!_deleteProcessSuccesful) {
                    Logger.WarnFormat("Processing Deletion of old suspicious file '{0}' was unsuccsesful", filePath);
                    break;
                }

                Logger.DebugFormat("Processing Deletion of old suspicious file '{0}' was successful", filePath);
            }
        }


        private static void SuspiciousFileDetectedHandler(string filePath) {
            _listOfSuspiciousFilePaths.Add(filePath);
        }


        private static void WatchAgentDirectory(string directoryPath) {
            FileWatcher fileSystemMonitor = new FileWatcher();
            fileSystemMonitor.FileChangedCallback += FileCreatedHandler;
            fileSystemMonitor.FileRenamedCallback += FileRenamedHandler;
            fileSystemMonitor.StartWatching(directoryPath);
        }

        private static void FileCreatedHandler(object sender, FileSystemEventArgs e) {
            // Every created entry in the watched tree whose name is not whitelisted is deleted.
            // Delete first waits until the file can be opened.
            if (e.ChangeType == WatcherChangeTypes.Created && SuspiciousFileScanner.IsSuspicious(e.FullPath))
                Delete(e.FullPath);
        }


        private static void FileRenamedHandler(object sender, RenamedEventArgs e) {
            // A rename away from a whitelisted name is undone. Otherwise, a rename to a
            // non-whitelisted name deletes the renamed file. Renaming an unlisted file to a listed
            // name is left alone.
            if (SuspiciousFileScanner.IsExcluded(e.OldFullPath)) {
                // The file was renamed to something we don't like. Thus we must change it back!
                try {
                    File.Move(e.FullPath, e.OldFullPath);
                } catch (Exception ex) {
                    Logger.WarnFormat("Renaming '{0}' back to '{1}' failed. Error: {2}", e.FullPath, e.OldFullPath, ex.Message);
                }
            } else if (SuspiciousFileScanner.IsSuspicious(e.FullPath)) {
                // The file was renamed to something not in our wish list; the file must be at the risk of being sneezed out!
                Delete(e.FullPath);
            }
        }

        /// <summary>
        /// Deletes process of the given file and then deletes the file.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns></returns>
        private static bool Delete(string filePath) {
            // Check if there are active processes on the file
            WaitUntilFileIsFree(filePath);

            // Delete file
            bool returnValue = false;
            // Returns false on any failure, and the reason goes to the log.
            try {
                File.Delete(filePath);
                returnValue = true;

            } catch (Exception ex) {
                Logger.Warn(ex.Message);
            }

            return returnValue;
        }

        /// <summary>
        /// Waits until the file is free to be deleted.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        private static void WaitUntilFileIsFree(string filePath) {
            // It retries every 500 ms, with no limit, until the file opens for read/write, is gone
            // or is denied. A file that stays locked blocks the calling thread indefinitely.
            Logger.DebugFormat("Checking whether Desktop Logging Thread is running based on thread name {0}. Will attempt for the thread to 'free' the file so we can perform the deletion ...", filePath);

            // Wait for the suspicious file app to unblock the file so we can perform our delete process
            while (true) {
                // Can we open it?
                try {
                    // The handle is closed on leaving the using block, before File.Delete runs.
                    using (Stream fileStream = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite)) {
                        if (fileStream != null)
                            break;    // We found the file and got a hold on it
                    }
                } catch (FileNotFoundException e) {
                    Console.WriteLine(string.Format("Deleting file '{0}' failed. Error: {1}", filePath, e.Message));
                    // A missing file ends the wait. File.Delete does not throw for a missing file,
                    // so Delete then reports success.
                    break;    // The file is gone, nothing to wait for
                } catch (DirectoryNotFoundException) {
                    break;    // The folder is gone, and the file with it
                } catch (IOException e) {
                    Console.WriteLine(string.Format("Deleting file '{0}' failed. Error: {1}", filePath, e.Message));
                } catch (UnauthorizedAccessException e) {
                    Console.WriteLine(string.Format("Deleting file '{0}' failed. Error: {1}", filePath, e.Message));
                    break;    // A folder or a denied file; waiting does not change that
                }

                // Wait
                System.Threading.Thread.Sleep(500);
            }
            Logger.Debug("Desktop Logging thread is dead. Deletion of suspicious file can proceed.");
        }
        #endregion
    }
}
