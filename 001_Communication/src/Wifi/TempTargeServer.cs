/*
 * Listens on a TCP port and keeps only the most recently accepted client open. StartListen first
 * tears down any running listener through stopListen and then launches startListen. startListen
 * returns to its caller at its first await, so StartListen returns 0 before any client arrives.
 * The listener, the current client, the running flag and the cancellation source are fields shared
 * by both paths.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace Communication.Wifi
{
    public class TempTargeServer
    {
        private TcpListener listener;
        private bool innerIsWorking;
        private TcpClient tcpclient;

        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        private static Logger _logger = LogManager.GetCurrentClassLogger();
        
        public int StartListen( int port = 10000)
        {
            stopListen();
            startListen(port);

            return 0;
        }


        /// <summary>
        /// Does nothing unless innerIsWorking is set, and startListen sets it only after the
        /// listener has started. Stopping the listener also ends a blocked AcceptTcpClient with an
        /// exception, which startListen catches and logs.
        /// </summary>
        private void stopListen()
        {
            if(!innerIsWorking)
            {
                return;
            }
            try
            {
                cancellationTokenSource.Cancel();
                if (listener != null)
                    listener.Stop();
                tcpclient?.Close();
                innerIsWorking = false;
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

       

        /// <summary>
        /// Because this is async void, its exceptions never reach StartListen. Those thrown by the
        /// accept loop come back through the await into the catch below.
        /// </summary>
        private async void startListen(int port)
        {
            try
            {
                listener = new TcpListener(port);
                listener.Start();
                // A stop cancelled the previous source, so each listener gets a new one.
                var cancellation = cancellationTokenSource = new CancellationTokenSource();
                innerIsWorking = true;
                _logger.Info($"startListen {port}");
                var lastClient = await Task.Run(() =>
                {
                    // Cancellation is seen only between accepts; each accepted client replaces the
                    // previous one in tcpclient, and the previous one is closed.
                    while (!cancellation.IsCancellationRequested)
                    {
                        var accepted = listener.AcceptTcpClient();
                        tcpclient?.Close();
                        tcpclient = accepted;


                    }

                    return tcpclient;
                });
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

    }
}
