/*
 * Tracks one transfer of a package to or from a ShareEndUser: direction, state, progress, speed,
 * timing and received text, each raising PropertyChanged for binding. Progress comes either from
 * percent events of the Bluetooth sender or saver, or from socket byte counts passed through a
 * ProcessReader; the first Bluetooth report moves the state from WillTransmit to Transmitting.
 * Socket updates also refresh the owner's aggregate progress. The Bluetooth sender and saver are
 * created on first request and reused afterwards.
 */
using Communication.BlueTooth;
using Communication.Common;
using Communication.Message;
using NLog;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using wclBluetooth;

namespace Communication.Model
{
    public class TransferInfo : INotifyPropertyChanged
    {

        public DateTime StartTime { get; set; } = DateTime.Now;
        /// <summary>
        /// Starts at MinValue until a socket progress update sets an estimate.
        /// </summary>
        private TimeSpan _tsEstimate = TimeSpan.MinValue;
        private DateTime finishTime = DateTime.Now;
        private Communication.Common.ProcessReader processreader = new Common.ProcessReader();

        private NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public TransferInfo()
        {
            // Each transfer gets a short id at construction, shown by ToString.
            TransId = Common.EvritraBusiness.GenerateShortUuid();
        }

        public PackageBase Package { get; set; }
        public string TransId { get; set; }
        public ShareEndUser EndUser { get; set; }
        public string SavePath { get; set; }
        public string SaveAsFileName { get; set; }
        public EmTransAction TransAction { get; set; }
        public EmGesture TransGesture { get; set; }
        public string PackageMd5 { get; set; }

        private EmTransState tranState;
        public EmTransState TranState
        {
            get
            {
                return tranState;
            }
            set
            {
                // Only changes are logged and notified; the log reads Package.Name, so Package
                // must be set before the state changes.
                if (tranState != value)
                {
                    _logger.Info(string.Format("transtate {0} {1} ==>> {2}", Package.Name, tranState, value));
                    tranState = value;
                    
                    OnPropertyChanged("TranState");
                }
            }
        }
        public EmTransDir TransDir { get; set; }

        private double _nProgress;
        /// <summary>
        /// Percent from 0 to 100. ComputeTotalProcess averages it against 100 per item.
        /// </summary>
        public double Progress
        {
            get
            {
                return _nProgress;
            }
            set
            {
                _nProgress = value;
                OnPropertyChanged("Progress");
            }
        }

        private long _nSpeed;
        public long Speed
        {
            get
            {
                return _nSpeed;
            }
            set
            {
                _nSpeed = value;
                OnPropertyChanged("Speed");
            }
        }

        public DateTime FinishTime
        {
            get
            {
                return finishTime;
            }
            set
            {
                finishTime = value;
                OnPropertyChanged("FinishTime");
            }
        }

        public TimeSpan EstimateTime
        {
            get
            {
                return _tsEstimate;
            }
            set
            {
                _tsEstimate = value;
                OnPropertyChanged("EstimateTime");
            }
        }

        private string reviceText;
        public string ReviceText
        {
            get
            {
                return reviceText;
            }
            set
            {
                reviceText = value;
                OnPropertyChanged("ReviceText");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private BlueSender blueSender;
        /// <summary>
        /// Created once per transfer; later calls return the same sender and ignore filepath.
        /// </summary>
        internal BlueSender TempCreateBlueSender(string filepath)
        {
            if (blueSender == null)
            {
                blueSender = new BlueSender(filepath);
                blueSender.OnPercenChanged += BlueSender_OnPercenChanged;
            }
            return blueSender;
        }

        private void BlueSender_OnPercenChanged(double process)
        {
            // The first progress report moves the state from WillTransmit to Transmitting.
            if (TranState == EmTransState.WillTransmit)
            {
                TranState = EmTransState.Transmitting;
            }
            _logger.Debug("debug send percent ${0}", process);
            this.Progress = process;
        }

        private BlueSaver blueSaver;
        /// <summary>
        /// Created once per transfer; later calls return the same saver and ignore both arguments.
        /// </summary>
        internal BlueSaver TempCreateBlueSaver(string download, int filecount)
        {
            if (blueSaver == null)
            {
                blueSaver = new BlueSaver(download, filecount);
                blueSaver.OnPercenChanged += BlueSaver_OnPercenChanged;
            }
            return blueSaver;
        }

        private void BlueSaver_OnPercenChanged(double process)
        {
            _logger.Debug("debug revice percent ${0}", process);
            // As on the send side, the first progress report moves the state from WillTransmit to
            // Transmitting.
            if (TranState == EmTransState.WillTransmit)
            {
                TranState = EmTransState.Transmitting;
            }
            this.Progress = process;
        }

        public override string ToString()
        {
            return string.Format("({0}) {1} -{2}", TransId, Package.Name, TransDir);
        }

        /// <summary>
        /// ProcessReader receives the package total, the current file's size, its index and bytes
        /// done, and its Update result decides whether speed, progress, estimate, the owner's total
        /// and the log are refreshed. EndUser must be set before this is called.
        /// </summary>
        public void _SocketSendClient_OnProcessChange(long fileTotalBytes, long fileBytesDone, int index, int total)
        {
            if (processreader.Update(Package.Size, fileTotalBytes, index, fileBytesDone))
            {
                this.Speed = processreader.Speed;
                this.Progress = processreader.Progress;
                this.EstimateTime = processreader.LeftTime;
                EndUser.UpdateTotalProcess();
                _logger.Info(string.Format("file process {0}/{1} {2} {3} {4}B {5}% {6}", index, total
                                        , this.TransDir, GetCurFile(index), this.Speed, this.Progress.ToString("0.00")
                                        ,this.EstimateTime
                        ));
            }
        }

        /// <summary>
        /// For a single file, setting the full path also renames it; for a multi-file package, only
        /// the Name at an in-range index is set.
        /// </summary>
        public void SetCurFile(int index, string name)
        {
            if (Package is PacketFile packfile)
            {
                _logger.Info(string.Format("set file path {0} {1}", index, name));
                packfile.FileFullPath = name;
            }
            else if (Package is PacketMultiFile packmultifile)
            {
                if (index >= 0 && index < packmultifile.InnerFiles.Count)
                {
                    packmultifile.InnerFiles[index].Name = name;
                }
            }
        }

        /// <summary>
        /// Used only for the progress log; empty when the index is out of range or the package is
        /// neither type.
        /// </summary>
        private string GetCurFile(int index)
        {
            if (Package is PacketFile packfile)
            {
                return Package.Name;
            }
            else if (Package is PacketMultiFile packmultifile)
            {
                if (index >= 0 && index < packmultifile.InnerFiles.Count)
                {
                    return packmultifile.InnerFiles[index].Name;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Only logs the cancellation; no transfer state changes here.
        /// </summary>
        internal void SocketCancel()
        {
            _logger.Info("SocketCancel");
        }

        public bool HasAskTransQuest { get; set; }
        public string TempSaveFile { get;internal set; }
    }
}
