/*
 * Lists the files directly inside a folder and reports each one whose bare name is not on a fixed
 * whitelist, through a static callback. Two predicates answer the same whitelist question for a
 * single path. Callers must subscribe to SuspiciousFileDetected before calling ScanDirectory,
 * because the callback fires during the scan and detections made with no subscriber are dropped.
 * IsExcluded and IsSuspicious always return opposite answers for the same path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SyriVio.lib;

namespace FileScanning {
    internal static class SuspiciousFileScanner {
        #region Fields
        /// <summary>
        /// Names are compared with exact, case-sensitive equality against the name without its
        /// folder. So "syrivio.exe" does not match "SyriVio.exe".
        /// </summary>
        private static readonly List<string> FileWhiteList = new List<string> {
                                                                   "suspiciousfilechecker.exe",
                                                                   "SupiciousFileChecker",
                                                                   "AVTestApplication.exe",
                                                                   "AlvelioClientTrayApp.exe",
                                                                   "AlvelioClientTrayApp.exe.config",
                                                                   "AdminInitialSetup.exe",
                                                                   "SyriVio.exe",
                                                                   "SyriVio.exe.config",
                                                                   "SyriVio.InstallLog",
                                                                   "SyriVio.InstallState",
                                                                   "Alvelio.TrayNotification.exe"
                                                               };

        /// <summary>
        /// Invoked synchronously once for each non-whitelisted file while ScanDirectory runs;
        /// handlers added with += are combined and each one is called.
        /// </summary>
        public static OnSuspiciousFileDetected SuspiciousFileDetected;
        #endregion


        #region Methods
        internal static void ScanDirectory(string directoryPath, string searchPattern) {
            // Only files directly inside directoryPath are listed; subfolders are not searched.
            string[] files = Directory.GetFiles(directoryPath, searchPattern);

            foreach (var file in files) {
                // Only the name part is compared, so C:\x\SyriVio.exe is skipped while
                // C:\x\SyriVio.EXE is reported.
                if (!FileWhiteList.Contains(Path.GetFileName(file))) {
                    // The delegate stays null until a caller subscribes, and invoking a null
                    // delegate would throw.
                    if (SuspiciousFileDetected != null)
                        SuspiciousFileDetected(file);
                }
            }
        }


        internal static bool IsExcluded(string filePath) {
            return FileWhiteList.Contains(Path.GetFileName(filePath));
        }


        /// <summary>
        /// Exact negation of IsExcluded for the same path.
        /// </summary>
        internal static bool IsSuspicious(string filePath) {
            return !FileWhiteList.Contains(Path.GetFileName(filePath));
        }
        #endregion
    }
}
