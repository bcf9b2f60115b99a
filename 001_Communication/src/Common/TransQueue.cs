/*
 * Tracks file transfers in two stores. The first is a dictionary keyed by remote name, file name
 * and transfer id, which drives lookups and counts. The second is an ObservableCollection in
 * registration order, returned by GetAllTrans and changed only on the WPF dispatcher thread.
 * Register adds to both stores, but UnRegister removes from the dictionary only, so PickNextTrans
 * and FindHasTransedFile, which scan backuplist, still see unregistered items until ClearAll.
 * PickNextTrans picks the next waiting outgoing transfer by list order.
 */
using Communication.Common;
using Communication.Model;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;

namespace Communication.Common
{
    public class TransQueue
    {
        Dictionary<string, TransferInfo> dicNameTrans = new Dictionary<string, TransferInfo>();
        /// <summary>
        /// Insertion-ordered list for the UI; it also fixes the order in which PickNextTrans walks
        /// the transfers.
        /// </summary>
        ObservableCollection<TransferInfo> backuplist = new ObservableCollection<TransferInfo>();

        internal ObservableCollection<TransferInfo> GetAllTrans()
        {
            return backuplist;
        }
        public int Count
        {
            get
            {
                return dicNameTrans.Count;
            }
        }
        public int TransDirCount(EmTransDir dir = EmTransDir.Send)
        {
            if(dicNameTrans==null)
            {
                 return 0;
            }
            // Counts dictionary entries only, so unregistered transfers still left in backuplist
            // are not counted.
            return dicNameTrans.Where((s) => s.Value.TransDir == dir).Count();
        }

        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        #region 查询
        public TransferInfo Find(string guid)
        {
            // An empty guid or "---" means any current transfer: the first Transmitting entry, or
            // else the first WillTransmit entry, in dictionary enumeration order. If neither
            // exists, the guid is matched literally against TransId.
            if (guid == "" || guid=="---")
            {
                var active= dicNameTrans.Values.Where(t =>t.TranState == EmTransState.Transmitting).FirstOrDefault();
                if(active==null)
                {
                     active = dicNameTrans.Values.Where(t => t.TranState == EmTransState.WillTransmit).FirstOrDefault();
                    
                }
                if (active != null)
                    return active;

            }
            return dicNameTrans.Values.Where(t => t.TransId == guid).FirstOrDefault();
        }
        public TransferInfo Find(string devicename, string filename)
        {
            TransferInfo result = null;
            // Register appends the TransId to this key, so each entry is matched with its own id.
            var name = devicename + "$$$" + Path.GetFileName(filename);
            var item = dicNameTrans.Where(t => t.Key == name + t.Value.TransId).FirstOrDefault();
            if (item.Key != null)
            {
                result = item.Value;
            }
            if (result != null)
            {
                _logger.Debug(string.Format("队列查询 >> {0}  {1}>>", result.Package.Name, result.Package.Size));
            }

            return result;

        }
        #endregion
        public void Register(string remotename, string dataname, TransferInfo trInfo)
        {
            // Key example: remotename "PC1", dataname "C:\data\a.txt" and TransId "7" give
            // "PC1$$$a.txt7". The directory part is dropped, so the same file name from two
            // folders collides only when the id also matches.
            var name = remotename + "$$$" + Path.GetFileName(dataname)+trInfo.TransId;
            if (!dicNameTrans.ContainsKey(name))
            {
                dicNameTrans.Add(name, trInfo);     // 不能自动覆盖值,解决不了重传问题.
                _logger.Debug(string.Format("队列增加 << {0}  {1}>>", trInfo, trInfo.Package.Size));
            }
            else
            {
                // A duplicate key leaves the existing entry in place and does not add trInfo to
                // backuplist either.
                _logger.Info("已经存在文件.. 不能再传");
                return;
            }

            // Invoke blocks until the dispatcher thread has added the item, so it is in
            // GetAllTrans when Register returns; Application.Current must be set.
            Application.Current.Dispatcher.Invoke(() =>
            {
                backuplist.Add(trInfo);
                _logger.Debug(string.Format("队列增加 over {0} . {1}", backuplist.Count, dicNameTrans.Count));
            });
        }

        public void UnRegister(string guid)
        {
            // Removes only the first dictionary entry with this id; backuplist keeps the item.
            var item = dicNameTrans.Where(t => t.Value.TransId == guid).FirstOrDefault();
            if (item.Key != null)
            {
                _logger.Debug(string.Format("队列移除 << {0} >>", item.Value));
                dicNameTrans.Remove(item.Key);
            }
        }

        internal TransferInfo GetWillPostData()
        {
            // Returns the first outgoing entry that is waiting or already in progress, in
            // dictionary enumeration order.
            return dicNameTrans.Values.Where(t => ((t.TranState == EmTransState.WillTransmit)|| (t.TranState == EmTransState.Transmitting)) && t.TransDir == EmTransDir.Send).FirstOrDefault();
        }
        internal int TransingNum
        {
            get
            {
                return dicNameTrans.Values.Where(t => t.TranState == EmTransState.Transmitting).Count();
            }
        }
        /// <summary>
        /// 取队列中下一个可以传输的TransInfo对象。 
        /// 队列中我们设计成尽量只有两个任务一个发送一个接收。
        /// </summary>
        /// <returns></returns>
        internal TransferInfo PickNextTrans()
        {
            // With four or more transfers in progress, nothing is handed out.
            if (TransingNum > 3)
            {
                return null;
            }
            // Walks backuplist in registration order and stops at the first entry that is in
            // progress or waiting. [Finish, WillTransmit Send] returns the second entry, while
            // [Transmitting, WillTransmit Send] and [WillTransmit Revice, WillTransmit Send] both
            // return null.
            for (int i = 0; i < backuplist.Count; i++)
            {
                var ti = backuplist[i];
                if(ti.TranState == EmTransState.Transmitting)
                {
                    return null;
                }
                if (ti.TranState == EmTransState.WillTransmit)
                {

                    // Only a waiting outgoing item is handed out; a waiting incoming item
                    // blocks the rest of the queue.
                    if (ti.TransDir == EmTransDir.Send)
                    {
                        _logger.Info(string.Format("找到下一个要传输的 {0}", ti));
                        return ti;
                    }
                    else
                    {
                        //需求是:从我们用户看来文件只允许有一个方向上的传输存在.
                        _logger.Info(string.Format("找不到下一个要传输的 {0}",ti));
                        return null;
                    }

                }
            }
            return null;
        }

        /// <summary>
        /// 临时方案:根据蓝牙id,查找对应的guid
        /// </summary>
        /// <param name="blueaddr"></param>
        /// <returns></returns>
        [Obsolete("临时方案:根据蓝牙id,查找对应的guid")]
        internal string findOneByAddr(ulong blueaddr, EmTransDir dir)
        {
            // Matches on direction and the end user's ReadIPAddr; returns an empty string, not
            // null, when nothing matches.
            var one = dicNameTrans.Values.Where(t => t.TransDir == dir && t.EndUser.ReadIPAddr == blueaddr).FirstOrDefault();
            if(one!=null)
            {
                return one.TransId;
            }
            _logger.Warn(string.Format("没有找到对应的id {0} {1}",blueaddr,dir));
            return string.Empty;
        }

        internal void ClearAll()
        {
            // Both are cleared before this returns, so a transfer registered right after keeps its
            // entry and its place in backuplist.
            dicNameTrans.Clear();
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                backuplist.Clear();
                _logger.Debug("全部清空传输列表");
            }));
        }


        /// <summary>
        /// Conditional("DEBUG") removes calls to this method from builds without the DEBUG symbol;
        /// the output looks like "0_a||1_b||".
        /// </summary>
        [Conditional("DEBUG")]
        internal void DebugPrintList()
        {
            var sb = new StringBuilder();
            for (int i = 0; i < backuplist.Count; i++)
            {
                sb.Append(i);
                sb.Append("_");
                sb.Append(backuplist[i].ToString());
                sb.Append("||");
            }
            _logger.Debug(sb.ToString());
        }

        internal TransferInfo FindHasTransedFile(TransferInfo trans)
        {
            // Without an md5 no match is possible, so null is returned at once.
            if (string.IsNullOrEmpty(trans.PackageMd5))
                return null;
            TransferInfo transInfo = null;
            // Scans backuplist rather than the dictionary, so finished items that were already
            // unregistered can still match; the first match in list order wins.
            foreach (var item in backuplist)
            {
                // A finished received file with the same md5.
                if (item != trans
                        && item.TranState == EmTransState.Finish
                        && item.TransDir == EmTransDir.Revice
                        && item.PackageMd5 == trans.PackageMd5)
                {
                    //找到了，showmesg( 已经存了这个文件)。
                    transInfo = item;
                    break;
                }
            }
            return transInfo;
        }
    }
}
