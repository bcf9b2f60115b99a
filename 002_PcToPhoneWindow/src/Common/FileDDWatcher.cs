using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;

namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// Finds where the user drops a file dragged out of the phone view. A placeholder file
    /// "name_&lt;guid N&gt;.download" is dragged with the shell drag and drop; the shell moves it
    /// into the folder of the drop, where a watcher on every ready drive sees it arrive.
    /// AToWView.IsDragDropFile recognises the placeholder when it is dropped back on the view.
    /// </summary>
    public class FileDDWatcher
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private static FileDDWatcher _instance;

        public static FileDDWatcher Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new FileDDWatcher();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Runs the drag (on the UI thread, blocking until the mouse is released) and returns the
        /// full path where the placeholder was dropped, or an empty string when it did not reach
        /// a folder. The placeholder is deleted before returning.
        /// </summary>
        public string GetFileDrop(string name)
        {
            string fileName = name + "_" + Guid.NewGuid().ToString("N") + ".download";
            string tempFile = Path.Combine(Path.GetTempPath(), fileName);
            string dropPath = string.Empty;
            ManualResetEvent dropped = new ManualResetEvent(false);
            List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
            try
            {
                File.WriteAllBytes(tempFile, new byte[0]);
                FileSystemEventHandler onCreated = (s, e) =>
                {
                    if (!string.Equals(e.FullPath, tempFile, StringComparison.OrdinalIgnoreCase))
                    {
                        dropPath = e.FullPath;
                        dropped.Set();
                    }
                };
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (!drive.IsReady || (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable))
                    {
                        continue;
                    }
                    FileSystemWatcher watcher = new FileSystemWatcher(drive.RootDirectory.FullName, fileName);
                    watcher.IncludeSubdirectories = true;
                    watcher.NotifyFilter = NotifyFilters.FileName;
                    watcher.Created += onCreated;
                    watcher.Renamed += (s, e) => onCreated(s, e);
                    watcher.EnableRaisingEvents = true;
                    watchers.Add(watcher);
                }

                // The phone view holds the mouse; a button-down lets the drag loop follow the
                // user's hand until the real button-up ends it.
                WndHelper.MouseLeftDown();
                DataObject data = new DataObject(DataFormats.FileDrop, new string[] { tempFile });
                DragDrop.DoDragDrop(AppManager.Instance.MainView, data, DragDropEffects.Move | DragDropEffects.Copy);

                // The shell may finish moving the file after the drag loop returns.
                dropped.WaitOne(1000);
                _logger.Info(string.Format("file drop {0} -> {1}", fileName, dropPath));
                if (!string.IsNullOrEmpty(dropPath) && File.Exists(dropPath))
                {
                    File.Delete(dropPath);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            finally
            {
                foreach (var watcher in watchers)
                {
                    watcher.Dispose();
                }
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
            return dropPath;
        }
    }
}
