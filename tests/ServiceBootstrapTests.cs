/*
 * Tests of the service's start-up deletion of unlisted files and of its protection of the install
 * folder. Each test works in its own folder under the temp path. Private static methods of
 * ServiceBootstrap and FileWatcher are called through reflection, and static fields are read back
 * to check the outcome. The rename test raises the watcher's private rename handler directly with
 * made-up event arguments, so no real file-system event is needed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FileScanning;
using FileWatching;
using ServiceHost;
using SyriVio.lib;
using Xunit;

namespace SyriVio.Tests
{
    /// <summary>
    /// The start-up clean-up and the folder protection, on a temp folder that stands for the
    /// install folder.
    /// </summary>
    public class ServiceBootstrapTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a parent folder of its own,
        /// and Dispose removes it together with everything inside.
        /// </summary>
        private readonly string parent = Path.Combine(Path.GetTempPath(), "SyriVioTests-" + Guid.NewGuid());
        private readonly string install;

        public ServiceBootstrapTests()
        {
            // The folder is named SyriVio under the parent, so its parent stands for the parent of
            // the install folder that the watch test guards.
            this.install = Directory.CreateDirectory(Path.Combine(this.parent, "SyriVio")).FullName;
            // Main scans once; the tests scan again, so the paths of an earlier test's folder go.
            Private.Get<List<string>>(typeof(ServiceBootstrap), null, "_listOfSuspiciousFilePaths").Clear();
        }

        public void Dispose()
        {
            Directory.Delete(this.parent, true);
        }

        [Fact]
        public void StartDeletesTheUnlistedFilesOfTheInstallFolder()
        {
            // SyriVio.exe.config is on the whitelist and dropped.dll is not, so after the scan
            // only the config should remain.
            File.WriteAllText(Path.Combine(this.install, "SyriVio.exe.config"), "");
            File.WriteAllText(Path.Combine(this.install, "dropped.dll"), "");

            Private.Call(typeof(ServiceBootstrap), null, "CheckAndDeleteSuspiciousFilesInAllFolders", this.install);

            Assert.Equal(new[] { "SyriVio.exe.config" }, Directory.GetFiles(this.install).Select(Path.GetFileName));
            Assert.True(Private.Get<bool>(typeof(ServiceBootstrap), null, "_deleteProcessSuccesful"));
        }

        [Fact]
        public void AFailedStartUpDeletionLeavesTheServiceNotRun()
        {
            // An append-only folder lets the file open but not be deleted, even for root.
            var locked = Path.Combine(this.install, "locked.dll");
            File.WriteAllText(locked, "");
            // chattr works only on Linux and needs the rights to set the attribute; Chattr fails
            // the test on a nonzero exit code. The attribute is removed in the finally block so
            // that Dispose can still delete the folder.
            Chattr("+a");
            try
            {
                Private.Call(typeof(ServiceBootstrap), null, "CheckAndDeleteSuspiciousFilesInAllFolders", this.install);
            }
            finally
            {
                Chattr("-a");
            }

            Assert.True(File.Exists(locked));
            // A file that could not be deleted must leave the success flag false.
            Assert.False(Private.Get<bool>(typeof(ServiceBootstrap), null, "_deleteProcessSuccesful"));
        }

        [Fact]
        public void AFileCreatedUnderTheWatchedFolderIsDeleted()
        {
            // The watch covers the parent and its subfolders: a whitelisted name in the parent
            // survives, while an unlisted file in the install subfolder must be gone within 10
            // seconds.
            Private.Call(typeof(ServiceBootstrap), null, "WatchAgentDirectory", this.parent);
            var listed = Path.Combine(this.parent, "AlvelioClientTrayApp.exe.config");
            File.WriteAllText(listed, "");
            var dropped = Path.Combine(this.install, "dropped.txt");
            File.WriteAllText(dropped, "");

            Assert.True(SpinWait.SpinUntil(() => !File.Exists(dropped), 10000));
            Assert.True(File.Exists(listed));
        }

        [Fact]
        public void ADeletionThatWaitingCannotHelpEndsAtOnce()
        {
            var folder = Directory.CreateDirectory(Path.Combine(this.install, "folder")).FullName;
            foreach (var path in new[] { folder, Path.Combine(this.parent, "gone", "dropped.txt") })
            {
                // Task.Run with a 5-second Wait bounds any retrying inside Delete. The cases are a
                // folder, and a file whose folder does not exist. The path is the failure message,
                // so it names the case that hung.
                Assert.True(Task.Run(() => Private.Call(typeof(ServiceBootstrap), null, "Delete", path)).Wait(5000), path);
            }
        }

        [Fact]
        public void ARenameAwayFromTheWhitelistIsUndoneAndARenameToAnUnlistedNameDeleted()
        {
            var watcher = new FileWatcher();
            // Binds the private static handler to the watcher's event, so that the raised renames
            // below run the service's real handling.
            watcher.FileRenamedCallback += (FileRenamed)Delegate.CreateDelegate(typeof(FileRenamed), typeof(ServiceBootstrap), "FileRenamedHandler");

            File.WriteAllText(Path.Combine(this.install, "config.txt"), "");
            // A rename away from the whitelisted name is undone, which turns config.txt back into
            // SyriVio.exe.config.
            this.RaiseRenamed(watcher, "SyriVio.exe.config", "config.txt");
            File.WriteAllText(Path.Combine(this.install, "other.txt"), "");
            // The new name other.txt is not listed, so that file is deleted.
            this.RaiseRenamed(watcher, "dropped.txt", "other.txt");
            // The old name is taken again, so the rename back fails, without an exception on the watcher's thread.
            File.WriteAllText(Path.Combine(this.install, "copy.txt"), "");
            // SyriVio.exe.config exists again, so the rename back from copy.txt cannot succeed.
            // The test then deletes copy.txt itself, leaving just the config.
            this.RaiseRenamed(watcher, "SyriVio.exe.config", "copy.txt");
            File.Delete(Path.Combine(this.install, "copy.txt"));

            Assert.Equal(new[] { "SyriVio.exe.config" }, Directory.GetFiles(this.install).Select(Path.GetFileName));
        }

        [Fact]
        public void TheWhitelistMatchesWholeNamesExactly()
        {
            // Only the file name counts, and it must equal a listed name exactly: a different
            // case, an extra suffix or a missing extension all make the file suspicious.
            Assert.True(SuspiciousFileScanner.IsExcluded("/any/SyriVio.exe"));
            Assert.True(SuspiciousFileScanner.IsSuspicious("/any/syrivio.exe"));
            Assert.True(SuspiciousFileScanner.IsSuspicious("/any/SyriVio.exe.bak"));
            Assert.True(SuspiciousFileScanner.IsSuspicious("/any/SyriVio"));
        }

        private void RaiseRenamed(FileWatcher watcher, string oldName, string name)
        {
            // Calls the watcher's private rename handler with a null sender. RenamedEventArgs
            // takes the folder, the new name and then the old name.
            Private.Call(typeof(FileWatcher), watcher, "FileRenaneCalled", null, new RenamedEventArgs(WatcherChangeTypes.Renamed, this.install, name, oldName));
        }

        private void Chattr(string attribute)
        {
            using (var chattr = Process.Start("chattr", attribute + " " + this.install))
            {
                chattr.WaitForExit();
                Assert.Equal(0, chattr.ExitCode);
            }
        }
    }
}
