using System.IO;
using System.Reflection;
using System.Security.Permissions;
using SyriVio.lib;
using log4net;

namespace FileWatching {
    /// <summary>
    /// Wraps a FileSystemWatcher and forwards only Created and Renamed events to the public
    /// callbacks. The watcher raises these on thread-pool threads, so callbacks can run
    /// concurrently.
    /// </summary>
    class FileWatcher {
        #region Fields
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public FileChanged FileChangedCallback;
        public FileRenamed FileRenamedCallback;
        #endregion


        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public void StartWatching(string pathToMonitor) {
            // IncludeSubdirectories puts every folder below pathToMonitor under watch. LastWrite
            // and LastAccess are in the filter, but no Changed handler is attached, so those
            // changes are never forwarded.
            var watcher = new FileSystemWatcher {Path = pathToMonitor, NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.LastAccess, Filter = "*.*", IncludeSubdirectories = true};            
            watcher.Created += FileCreated;
            watcher.Renamed += FileRenaneCalled;
            watcher.EnableRaisingEvents = true;
        }


        #region Events  
        /// <summary>
        /// Handles the Created event of the watcher control.
        /// </summary>
        /// <param name="source">The source of the event.</param>
        /// <param name="e">The <see cref="System.IO.FileSystemEventArgs"/> instance containing the event data.</param>
        private void FileCreated(object source, FileSystemEventArgs e) {
            Logger.Debug("FileCreated event handler called in " + e.FullPath + "\nChange Type = " + e.ChangeType);

            // Fire the FileCreated event delegate
            if (FileChangedCallback != null)
                FileChangedCallback(source, e);
        }


        /// <summary>
        /// Handles the Renamed event of the watcher control.
        /// </summary>
        /// <param name="source">The source of the event.</param>
        /// <param name="e">The <see cref="System.IO.RenamedEventArgs"/> instance containing the event data.</param>
        private void FileRenaneCalled(object source, RenamedEventArgs e) {
            Logger.Debug(string.Format("FileRenaneCalled event handler called: Old file path {0} vs New file path {1}", e.OldFullPath, e.FullPath));
            
            // Fire the FileRename event delegate
            if (FileRenamedCallback != null)
                FileRenamedCallback(source, e);
        }
        #endregion
    }
}
