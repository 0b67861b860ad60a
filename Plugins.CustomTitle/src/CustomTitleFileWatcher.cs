/*
 * Watches a single file path and raises Changed when that file, or the directory that holds it, is
 * modified, created, deleted or renamed. The constructor splits the path into the file name, its
 * directory and that directory's parent. Start rebuilds two FileSystemWatcher instances, both
 * rooted at the parent. One is filtered to the file name and reports all change kinds. The other
 * is unfiltered and reports only renames, so renaming the containing directory is seen. Start,
 * Stop and OnFileChanged serialize on syncRoot; OnRenamed does not.
 */
using Finkit.ManicTime.Shared.Logging;
using System;
using System.IO;
using System.Threading;

namespace Plugins.CustomTitle
{
  public class CustomTitleFileWatcher
  {
    /// <summary>
    /// Lock shared by Start, Stop and OnFileChanged so that watcher replacement and event filtering
    /// never interleave.
    /// </summary>
    private readonly object syncRoot;
    private FileSystemWatcher fileWatcher;
    private FileSystemWatcher directoryWatcher;
    private readonly string filePath;
    private readonly string fileName;
    private readonly string directoryPath;
    private readonly string parentDirectoryPath;

    public event EventHandler Changed = delegate { };

    public CustomTitleFileWatcher(string path)
    {
      syncRoot = new object();
      filePath = path;
      fileName = Path.GetFileName(path);
      directoryPath = Path.GetDirectoryName(path);
      // Path.GetDirectoryName returns null for a root path. A FileSystemWatcher built on a null or
      // missing directory throws, and Start logs that exception.
      parentDirectoryPath = Path.GetDirectoryName(directoryPath);
    }

    public void Start()
    {
      object lockObject = this.syncRoot;
      bool lockTaken = false;
      try
      {
        Monitor.Enter(lockObject, ref lockTaken);
        try
        {
          // Stop runs first so a repeated Start disposes the previous watchers. Monitor is
          // reentrant, so Stop's own lock on syncRoot succeeds while this thread already holds it.
          this.Stop();
          // The file sits one level below this watcher's root, so its events reach it only through
          // the subdirectory setting applied below.
          this.fileWatcher = new FileSystemWatcher(this.parentDirectoryPath, this.fileName);
          this.fileWatcher.Changed += new FileSystemEventHandler(this.OnFileChanged);
          this.fileWatcher.Created += new FileSystemEventHandler(this.OnFileChanged);
          this.fileWatcher.Deleted += new FileSystemEventHandler(this.OnFileChanged);
          this.fileWatcher.Renamed += new RenamedEventHandler(this.OnRenamed);
          this.fileWatcher.IncludeSubdirectories = Constants.fa(1) != 0;
          this.fileWatcher.EnableRaisingEvents = Constants.fa(1) != 0;
          this.directoryWatcher = new FileSystemWatcher(this.parentDirectoryPath);
          this.directoryWatcher.Renamed += new RenamedEventHandler(this.OnRenamed);
          this.directoryWatcher.IncludeSubdirectories = Constants.fa(1) != 0;
          this.directoryWatcher.EnableRaisingEvents = Constants.fa(1) != 0;
        }
        catch (System.Exception ex)
        {
          // Failures are logged rather than rethrown, so a caller of Start is not told that
          // watching did not begin.
          ApplicationLog.WriteError(ex);
        }
      }
      finally
      {
        if (lockTaken)
          Monitor.Exit(lockObject);
      }
    }

    public void Stop()
    {
      object lockObject = this.syncRoot;
      bool lockTaken = false;
      try
      {
        Monitor.Enter(lockObject, ref lockTaken);
        if (this.fileWatcher != null)
        {
          this.fileWatcher.EnableRaisingEvents = Constants.fa(0) != 0;
          // A new delegate equals the one subscribed when target and method match, so these
          // removals detach the original handlers.
          this.fileWatcher.Changed -= new FileSystemEventHandler(this.OnFileChanged);
          this.fileWatcher.Created -= new FileSystemEventHandler(this.OnFileChanged);
          this.fileWatcher.Deleted -= new FileSystemEventHandler(this.OnFileChanged);
          this.fileWatcher.Renamed -= new RenamedEventHandler(this.OnRenamed);
          this.fileWatcher.Dispose();
          this.fileWatcher = null;
        }
        // Returning here still runs the finally block, which releases the lock.
        if (this.directoryWatcher == null)
          return;
        this.directoryWatcher.EnableRaisingEvents = Constants.fa(0) != 0;
        this.directoryWatcher.Renamed -= new RenamedEventHandler(this.OnRenamed);
        this.directoryWatcher.Dispose();
        this.directoryWatcher = null;
      }
      finally
      {
        if (lockTaken)
          Monitor.Exit(lockObject);
      }
    }

    private void OnFileChanged(object sender, FileSystemEventArgs e)
    {
      object lockObject = this.syncRoot;
      bool lockTaken = false;
      try
      {
        Monitor.Enter(lockObject, ref lockTaken);
        // The null check discards events that arrive after Stop has cleared the watcher. Only an
        // exact match on the full watched path raises Changed.
        if (this.fileWatcher != null && string.Compare(e.FullPath, this.filePath, (StringComparison) Constants.fa(8)) == 0)
          this.RaiseChanged();
      }
      finally
      {
        if (lockTaken)
          Monitor.Exit(lockObject);
      }
    }

    private void OnRenamed(object sender, RenamedEventArgs e)
    {
      // Example with C:\a\b\t.txt: renaming C:\a\b to C:\a\c gives OldFullPath C:\a\b, which
      // matches directoryPath, and the event fires only if C:\a\c\t.txt exists.
      if (string.Compare(e.OldFullPath, this.directoryPath, (StringComparison) Constants.fa(8)) == 0 && File.Exists(Path.Combine(e.FullPath, this.fileName))
          || string.Compare(e.FullPath, this.directoryPath, (StringComparison) Constants.fa(8)) == 0 && File.Exists(Path.Combine(e.FullPath, this.fileName))
          || string.Compare(e.OldFullPath, this.filePath, (StringComparison) Constants.fa(8)) == 0)
        this.RaiseChanged();
    }

    /// <summary>
    /// Runs on watcher callback threads. When called from OnFileChanged, syncRoot is still held
    /// while subscribers execute.
    /// </summary>
    private void RaiseChanged() => Changed(this, EventArgs.Empty);
  }
}
