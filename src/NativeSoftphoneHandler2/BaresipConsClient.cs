/*
 * A text-command client for a console server on a local TCP port. ConnectToServer retries an
 * asynchronous connect; on success ConnectCallback starts a read loop and sends two initial
 * commands. Send turns input into a slash-prefixed, newline-terminated UTF-8 line. ReadCallback
 * echoes received bytes to the console and re-arms itself until the stream ends or fails. The
 * tcpClient field is both the connection and the lock object, and Disconnect nulls it so that
 * pending callbacks stop.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NSCommon.Logger;

namespace NativeSoftphoneHandler2
{
    class BaresipConsClient
    {
        TcpClient tcpClient;
        /// <summary>
        /// The IP to connect to
        /// </summary>
        public static string ip = "127.0.0.1";
        /// <summary>
        /// The port to connect to
        /// </summary>
        public static int port = 5555;
        /// <summary>
        /// Reused by every read and sized to the socket's receive buffer; it is filled by BeginRead
        /// and decoded in ReadCallback.
        /// </summary>
        private byte[] buffer;

        public void ConnectToServer()
        {
            const int connectTimeout = 10000;
            Logger.WriteLine("connecting...", "BaresipConsClient");
            try
            {
                // Only the explicit sleeps are counted. Each of the up to 50 passes may also wait
                // 200 ms on the connect handle, so the loop can take about 20 s.
                int timeWaited = 0;
                int msBetweenTries = 200;

                tcpClient = new TcpClient(AddressFamily.InterNetwork);

                while (timeWaited < connectTimeout)
                {
                    try
                    {
                        if (tcpClient.Connected)
                        {
                            break;
                        }

                        // Each pass starts a fresh BeginConnect on the same client.
                        // ConnectCallback runs on completion, whether the connect succeeded or
                        // failed.
                        IAsyncResult asyncResult = tcpClient.BeginConnect(ip, port, new AsyncCallback(ConnectCallback), tcpClient);

                        asyncResult.AsyncWaitHandle.WaitOne(msBetweenTries, false);

                        if (tcpClient.Connected)
                        {
                            break;
                        }

                        // throws if the connection failed
                        tcpClient.EndConnect(asyncResult); 

                        Thread.Sleep(msBetweenTries);
                        timeWaited += msBetweenTries;
                    }
                    catch (Exception e)
                    {
                        // Connect failures thrown by EndConnect land here and count as one retry
                        // interval.
                        Logger.WriteLine("begin connect exception: " + e.Message, "BaresipConsClient");
                        Thread.Sleep(msBetweenTries);
                        timeWaited += msBetweenTries;
                    }
                }

                if (!tcpClient.Connected)
                {
                    // Written to the console only; the Log call below records the failure in the
                    // file.
                    Logger.WriteLine("connection failed");
                    Logger.Log("Handler failed to connect to Baresip at {0}:{1}", "BaresipConsClient", ip, port.ToString());
                    return;
                }
                else
                {
                    Logger.WriteLine("connected!");
                    Logger.Log("Handler connected to Baresip at {0}:{1}", "BaresipConsClient", ip, port.ToString());
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine("connect to server exception: " + e.Message, "BaresipConsClient");
            }
        }

        public void Disconnect()
        {
            if (tcpClient != null)
            {
                // Locking the client keeps Close from interleaving with a Send or a read callback
                // that holds the same lock.
                lock (tcpClient)
                {
                    tcpClient.Close();
                }
            }
            // Callbacks check for null first, so clearing the field ends the read loop.
            tcpClient = null;
        }

        public void Send(string data)
        {
            if(tcpClient == null)
            {
                return;
            }

            if(!tcpClient.Connected)
            {
                Logger.WriteLine("not connected");
                Logger.Log("Handler send failed: Not connected to Baresip", "BaresipConsClient");
                return;
            }

            lock (tcpClient)
            {
                data = data.Trim();
                // "sysinfo" becomes "/sysinfo\n", input already starting with "/" keeps it, and a
                // single character such as "q" is sent as "q\n" with no slash.
                if (data.Length != 1 && !data.StartsWith("/"))
                {
                    data = "/" + data;
                }
                data = data + "\n";
                byte[] dataBytes = Encoding.UTF8.GetBytes(data);

                // The whole write is done under the lock, so bytes from concurrent sends do not
                // interleave.
                tcpClient.GetStream().Write(dataBytes, 0, dataBytes.Length);
                tcpClient.GetStream().Flush();
            }
        }

        private void ConnectCallback(IAsyncResult result)
        {
            if(tcpClient == null)
            {
                return;
            }

            // The callback also fires for failed attempts; only a connected client starts reading.
            if(!tcpClient.Connected)
            {
                return;
            }

            try
            {
                lock (tcpClient)
                {
                    NetworkStream clientStream = tcpClient.GetStream();
                    buffer = new byte[tcpClient.ReceiveBufferSize];
                    // Reading starts before the commands are sent, so their replies are captured.
                    // Send takes the same lock again, which Monitor allows on the owning thread.
                    clientStream.BeginRead(buffer, 0, buffer.Length, new AsyncCallback(ReadCallback), buffer);
                    // ask for sysinfo:
                    Send("sysinfo");
                    Send("reginfo");
                }
            }
            catch(Exception e)
            {
                Logger.WriteLine("Connect exception: " + e.Message, "BaresipConsClient");
            }
        }

        private void ReadCallback(IAsyncResult result)
        {
            try
            {
                // if closing
                if (tcpClient == null)
                {
                    return;
                }

                lock (tcpClient)
                {
                    if (!tcpClient.Connected)
                    {
                        return;
                    }

                    // handle received bytes
                    int read = tcpClient.GetStream().EndRead(result);
                    // A zero-byte read means the remote side closed; the loop ends without
                    // re-arming.
                    if (read <= 0)
                    {
                        // disconnect happened
                        Logger.WriteLine("disconnected", "BaresipConsClient");
                        return;
                    }
                    try
                    {
                        // Replies go to the console only, with no file source.
                        Logger.Write(Encoding.UTF8.GetString(buffer, 0, read));
                    }
                    catch (Exception)
                    {
                        Logger.WriteLine("weird read error!", "BaresipConsClient");
                    }
                    
                    tcpClient.GetStream().BeginRead(buffer, 0, buffer.Length, new AsyncCallback(ReadCallback), buffer);
                }
            }
            catch (Exception)
            {
                // Any exception here, such as from EndRead on a closed socket, is treated as a
                // disconnect and stops the loop.
                Logger.WriteLine("disconnected", "BaresipConsClient");
            }
        }
    }
}
