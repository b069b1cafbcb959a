/*
 * Declares callback signatures for file change, rename and suspicious-file notifications.
 */
using System;
using System.IO;

namespace SyriVio.lib
{
    public delegate void FileChanged(object source, FileSystemEventArgs e);
    public delegate void FileRenamed(object source, RenamedEventArgs e);
    /// <summary>
    /// Passes only the file name, without event arguments.
    /// </summary>
    public delegate void OnSuspiciousFileDetected(String filename);
}
