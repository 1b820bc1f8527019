/*
 * Watches one file, raising Changed when it is changed, created, deleted or renamed, or when the
 * folder holding it is renamed to or from its path. Two FileSystemWatcher instances are created on
 * the folder two levels up, which lets renames of the file's own folder be seen. Start rebuilds
 * both watchers, and Stop tears them down. A shared lock makes a callback that arrives after Stop
 * see the cleared field and raise nothing.
 */
using System;
using System.IO;
using System.Threading;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Наблюдатель за файлом
    /// с возможностью корректной остановки и возобновления работы
    /// без лишних событий сразу после запуска.
    /// </summary>
    public class CustomTitleFileWatcher
    {
        /// <summary>
        /// Monitor locks are reentrant, so Start can call Stop while already holding this lock.
        /// </summary>
        private readonly object synchRoot = new Object();
        private FileSystemWatcher fileDirectoryWatcher;
        private FileSystemWatcher fileWatcher;
        private readonly string watchingFilePath;
        private readonly string fileName;
        private readonly string directoryPath;
        private readonly string containingDirectoryPath;

        /// <summary>
        /// Событие, возникающее после изменения файла или его перезаписи. 
        /// </summary>
        public event EventHandler Changed = delegate { };

        /// <summary>
        /// Создать экземпляр <see cref="CustomTitleFileWatcher" />.
        /// </summary>
        /// <param name="path">Путь отслеживаемого в файла.</param>
        public CustomTitleFileWatcher(string path)
        {
            this.watchingFilePath = path;
            this.directoryPath = Path.GetDirectoryName(path);
            // Example: for C:\a\b\title.txt, directoryPath is C:\a\b, containingDirectoryPath is
            // C:\a and fileName is title.txt.
            this.containingDirectoryPath = Path.GetDirectoryName(this.directoryPath);
            this.fileName = Path.GetFileName(path);
        }

        /// <summary>
        /// Запустить наблюдателя.
        /// </summary>
        public void Start()
        {
            lock (this.synchRoot)
            {
                try
                {
                    // Disposes any watchers from an earlier Start before replacing them, so
                    // calling Start twice does not leave two sets running.
                    this.Stop();
                    this.fileWatcher = new FileSystemWatcher(this.containingDirectoryPath, this.fileName);
                    // This watcher has no name filter and only its Renamed event is handled, so it
                    // sees renames of folders and files anywhere under the containing directory.
                    this.fileDirectoryWatcher = new FileSystemWatcher(this.containingDirectoryPath);
                    this.fileWatcher.EnableRaisingEvents = true;
                    this.fileDirectoryWatcher.EnableRaisingEvents = true;
                    this.fileWatcher.Deleted += this.WatcherEvent;
                    this.fileDirectoryWatcher.Renamed += this.DirectoryWatcherOnRenamed;
                    this.fileWatcher.Changed += this.WatcherEvent;
                    this.fileWatcher.IncludeSubdirectories = true;
                    this.fileWatcher.Renamed += this.WatcherEvent;
                    this.fileWatcher.Created += this.WatcherEvent;
                    this.fileDirectoryWatcher.IncludeSubdirectories = true;
                }
                catch (Exception exception)
                {
                    // Failures, such as a containing directory that does not exist, are logged
                    // rather than thrown to the caller.
                    ApplicationLog.WriteError(exception);
                }
            }
        }

        /// <summary>
        /// Остановить наблюдателя.
        /// </summary>
        public void Stop()
        {
            lock (this.synchRoot)
            {
                if (this.fileWatcher != null)
                {
                    // Events are switched off before the handlers are detached and the watcher is
                    // disposed.
                    this.fileWatcher.EnableRaisingEvents = false;
                    this.fileWatcher.Created -= this.WatcherEvent;
                    this.fileWatcher.Changed -= this.WatcherEvent;
                    this.fileWatcher.Deleted -= this.WatcherEvent;
                    this.fileWatcher.Renamed -= this.WatcherEvent;
                    this.fileWatcher.Dispose();
                    // A null field marks the stopped state that WatcherEvent checks under the same
                    // lock.
                    this.fileWatcher = null;
                }
                if (this.fileDirectoryWatcher != null)
                {
                    this.fileDirectoryWatcher.EnableRaisingEvents = false;
                    this.fileDirectoryWatcher.Renamed -= this.DirectoryWatcherOnRenamed;
                    this.fileDirectoryWatcher.Dispose();
                    this.fileDirectoryWatcher = null;
                }
            }
        }

        private void WatcherEvent(object sender, FileSystemEventArgs eventArgs)
        {
            lock (this.synchRoot)
            {
                if (this.fileWatcher != null)
                {
                    bool isFileChanged = string.Compare(eventArgs.FullPath, this.watchingFilePath, StringComparison.OrdinalIgnoreCase) == 0;
                    if (isFileChanged)
                    {
                        this.RaiseChanged();
                    }
                }
            }
        }

        private void DirectoryWatcherOnRenamed(object sender, RenamedEventArgs eventArgs)
        {
            // The watched folder was renamed away, e.g. C:\a\b to C:\a\c, and the file is present
            // at the new location.
            bool isDirectoryChanged = string.Compare(eventArgs.OldFullPath, this.directoryPath, StringComparison.OrdinalIgnoreCase) == 0;
            bool fileExist = File.Exists(Path.Combine(eventArgs.FullPath, this.fileName));
            if (isDirectoryChanged && fileExist)
            {
                this.RaiseChanged();
            }

            // Some folder was renamed to C:\a\b and it contains the file, so the watched path now
            // holds content that may differ.
            bool isSubdirectoryChanged = string.Compare(eventArgs.FullPath, this.directoryPath, StringComparison.OrdinalIgnoreCase) == 0;
            bool subDirectoryFileExist = File.Exists(Path.Combine(eventArgs.FullPath, this.fileName));
            if (isSubdirectoryChanged && subDirectoryFileExist)
            {
                this.RaiseChanged();
            }

            // The unfiltered directory watcher also reports file renames, so this catches the
            // watched file itself being renamed away.
            bool watchingFileIsRenamed = string.Compare(eventArgs.OldFullPath, this.watchingFilePath, StringComparison.OrdinalIgnoreCase) == 0;
            if (watchingFileIsRenamed)
            {
                this.RaiseChanged();
            }
        }

        private void RaiseChanged()
        {
            // Changed starts with an empty delegate, so this invocation never meets a null handler
            // list.
            this.Changed(this, EventArgs.Empty);
        }
    }
}
