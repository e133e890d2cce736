/*
 * Accepts TCP clients on the server port in a background thread and adds each one to the shared
 * list as a valid user, tagged with its remote endpoint. mIsAlive is true while the loop runs.
 * RequestStop sets a flag checked between accepts, and Abort stops the listener to break a blocked
 * accept.
 */
using System;
using System.Net.Sockets;
using System.Net;

namespace ChatSystem
{
    public class ListenWorker
    {
        private TcpClient clientSocket;
        private TcpListener listener;
        public bool mIsAlive;
        /// <summary>
        /// Volatile so the main thread's write is seen by the accept loop without a lock.
        /// </summary>
        private volatile bool _shouldStop;

        //*************************************************************************************
        // Worker Member Functions
        //
        public void DoWork()
        {
            try
            {
                Console.WriteLine("DoWork: Starting up listener");
                mIsAlive = true;
                listener = new TcpListener(new IPEndPoint(IPAddress.Any, GeneralRoutines.DEFAULT_SERVER_PORT));
                listener.Start();
                while (!_shouldStop)
                {
                    Console.WriteLine("DoWork: Calling AcceptTcpClient...");
                    // Blocks until a client connects, so a stop request takes effect only after
                    // the next connection.
                    clientSocket = listener.AcceptTcpClient();

                    String lRemoteStr = clientSocket.Client.RemoteEndPoint.ToString();
                    ChatUserItem lUser = new ChatUserItem(lRemoteStr + "-user", clientSocket, true);
                    lock (Utility.mChatUsers)
                    {
                        Utility.mChatUsers.AddItem(lUser);
                    }
                }

                /// Shut down the connections...
                listener.Stop();
                mIsAlive = false;
                Console.WriteLine("DoWork: terminating gracefully.");
            }
            catch (Exception ex)
            {
                // This is most often caused by the main thread telling (RequestStop) the listener to stop...
                // ..we need to do so...
                _shouldStop = true;
                // Reached after Abort. mIsAlive was already cleared there, and the listener was
                // already stopped.
                Console.WriteLine("DoWork: Got ex: " + ex);
            }
        }

        public void RequestStop()
        {
            Console.WriteLine("RequestStop: started");
            // _shouldStop is volatile so no need to lock...
            _shouldStop = true;
        }

        public void Abort()
        {
            Console.WriteLine("Abort: started");
            mIsAlive = false;
            listener.Stop();
        }
    }
}
