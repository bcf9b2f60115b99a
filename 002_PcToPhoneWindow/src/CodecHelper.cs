/*
 * Makes a decoder library available to the process. It looks for the DLL in the working directory,
 * then in a ProgramData lib folder, and otherwise downloads it into that folder. It then loads the
 * DLL with LoadLibrary and appends the folder to the process PATH. IsReady records the outcome,
 * and IsDownloading makes a second download call return early while one is running.
 */
using NLog;
using System;

namespace PcToPhoneWindow
{
    public class CodecHelper
    {
      
        private static CodecHelper _instance;
        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public static CodecHelper Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new CodecHelper();
                return _instance;
            }

        }
        //ZalreFen 中查询是否已经下载成功
        private bool isReady;
        public bool IsReady
        {
            get => isReady;
            set => isReady = value;
        }
        //是否正在下载
        public bool IsDownloading { get; set; }
        private static String getprogramdatapath()
        {
            var programdata = Environment.GetEnvironmentVariable("Programdata");
            programdata += @"\Evritra\devicecenter\lib\";
            return programdata;
        }

        private static Logger _logger = LogManager.GetCurrentClassLogger();

        //查询下载的codec是否 可用
        public bool CheckIsReady()
        {
            // A copy in the working directory, which App sets to the install folder, counts as
            // ready without loading or changing PATH.
            if (System.IO.File.Exists("avcodec-58.dll"))
            {
                IsReady = true;
                return true;
            }
            var filename = getprogramdatapath()+ "avcodec-58.dll";
            if (System.IO.File.Exists(filename))
            {
                // Marks ready whenever the file exists; the LoadLibrary result is only logged.
                var result = Common.WraperAPI.LoadLibrary(filename);
                _logger.Debug($"load {filename} = {result}");

                isReady = true;
                //codec已经加载,但是system32依然不能访问
                AddEnvironment(getprogramdatapath());
                return true;
            }
            _logger.Debug($"not find  {filename} ");
            isReady = false;
            return false;
        }
        public static bool RegisterEnvironment()
        {
            return AddEnvironment(getprogramdatapath());
        }
        /// <summary>
        /// Appends the folder to the PATH of this process through kernel32 and returns its success
        /// flag. There is no check for an existing entry, so each call adds the folder again.
        /// </summary>
        private static bool AddEnvironment(string programdatapath)
        {
            try
            {
                var oldenv = Environment.GetEnvironmentVariable("PATH");
                var newenv = oldenv + @";" + programdatapath;
                var result = SetEnvironmentVariable("PATH", newenv);
                _logger.Debug($"environment {result} \"path\" {newenv}");
                return result;

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return false;
            }
        }
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetEnvironmentVariable
          (string lpName, string lpValue);

        //直接下载codec
        public bool SynDownloadAndRegistDll()
        {
            bool result = false;
            // Returns false at once while a download is in progress; the finally block clears the
            // flag on every path that entered the try.
            if (IsDownloading)
            {
                _logger.Info("cod in downloading");
                return false;
            }
            try
            {
                IsDownloading = true;
                string downloadUrl = "https://codec-downloads.example/codec/20191210/avcodec-58.dll";
                //C: ProgramData Evritra devicecenter lib
                var programdata = Environment.GetEnvironmentVariable("Programdata");
                programdata += @"\Evritra\devicecenter\lib\";
                Common.EvritraBusiness.MakeSurePath(programdata);
                var filename = programdata + "avcodec-58.dll";
                // An existing file skips the download; success then depends only on updating PATH.
                if (System.IO.File.Exists(filename))
                {
                    isReady = true;
                    if (AddEnvironment(programdata))
                    {
                        //codec已经加载,但是system32依然不能访问
                        Common.WraperAPI.LoadLibrary(filename);
                        _logger.Info("codec has exist");
                        return true;
                    }
                    return false;
                }

                // Downloads into a .tmp file and moves it over the final name only once the
                // download completes, so a failed download never leaves a partial DLL under the
                // real name.
                var tmpfile = filename + ".tmp";
                //删除上次错误的文件
                System.IO.File.Delete(tmpfile);
                //下载文件至正在写入的文件
                try
                {
                    System.Net.WebClient webClient = new System.Net.WebClient();
                    webClient.DownloadFile(downloadUrl, tmpfile);
                }
                catch (System.Net.WebException e)
                {
                    _logger.Error(e);
                    return false;
                }

                if (System.IO.File.Exists(tmpfile))
                {
                    System.IO.File.Delete(filename);

                    System.IO.File.Move(tmpfile, filename);
                    Common.WraperAPI.LoadLibrary(filename);

                    Common.BigDataMethod.reportEvent("AW1016");
                }
                result = AddEnvironment(programdata);
                // Notifies a window found by class and title, if present, after the DLL has been
                // set up.
                IntPtr trayHwnd = Common.WraperAPI.FindWindow("EvritraTray", "EvritraTray");
                if (trayHwnd != IntPtr.Zero)
                {
                    Common.WraperAPI.PostMessage(trayHwnd, 3023, IntPtr.Zero, IntPtr.Zero);
                }
                // Reflects the PATH update only, so the result is true even when no temp file
                // appeared.
                isReady = result;



            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            finally
            {
                IsDownloading = false;
            }

            return result;
        }

    }
}
