/*
 * Runs the main side of the chat server. It creates the shared user list and starts a ListenWorker
 * thread that fills that list with accepted clients. It then polls each valid user for pending
 * bytes and dispatches each message by type: data is rebroadcast, a username renames the user and
 * gets a reply, and a disconnect is announced to everyone. Both threads lock the list while
 * changing it or walking it.
 */
using System.Net.Sockets;
using System.Net;
using NLog;

namespace ChatSystem
{
    internal class DalbeVan
    {
        /// <summary>
        /// Kept so Run can ask the listener to stop and, if it still reports itself alive, abort
        /// it.
        /// </summary>
        private ListenWorker workerObject;
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private delegate void AccptTcpClnt(ref TcpClient client, TcpListener listener);
        private delegate void mThread(ref bool isRunning);

        //*************************************************************************************
        // Constructor
        //
        public DalbeVan()
        {
            logger.Info("DalbeVan:1:");

            // This list must exist before the listener thread starts, because both threads lock on
            // it and use it.
            Utility.mChatUsers = new ChatUserList();
            workerObject = null;
        }

        //*************************************************************************************
        // Member functions
        //
        public void Run()
        {
            string lMessage = string.Format("I'm {0} at {1}...", IPAddress.Any, GeneralRoutines.DEFAULT_SERVER_PORT);
            logger.Info("Run:1: " + lMessage);
            System.Console.WriteLine(lMessage);
            StartBackgroundListener();

            // ReadLoop has no exit condition, so the calls after it run only if it throws.
            ReadLoop();

            workerObject.RequestStop();
            // Gives the worker 1.5 seconds to see the stop flag and clear mIsAlive.
            // AcceptTcpClient blocks, so the worker sees the flag only after another client
            // connects.
            System.Threading.Thread.Sleep(1500);
            if (workerObject.mIsAlive)
            // If it didn't call back to say it was dead, then kill it...
            {
                // Stopping the listener makes the blocked AcceptTcpClient throw, which ends the
                // worker thread through its catch block.
                workerObject.Abort();
            }
            System.Console.WriteLine("Run: Finished");
            System.Console.ReadKey();
        }

        //*********************************************************************
        // Starts the background threads
        //
        private void StartBackgroundListener()
        {
            logger.Info("StartBackgroundListener:1:");
            ListenWorker lObject = new ListenWorker();
            workerObject = lObject;
            System.Threading.Thread lThread = new System.Threading.Thread(lObject.DoWork);
            lThread.Start();
            System.Console.WriteLine("Run: Started worker thread...");
            // Pauses 1.5 seconds after starting the thread, before control returns to Run and the
            // read loop begins.
            System.Threading.Thread.Sleep(1500);
            logger.Info("StartBackgroundListener: returning success");
        }

        //*********************************************************************
        // Reads and handles the input of all connected users
        //
        private void ReadLoop()
        {
            while (true)
            {
                bool lHaveData = false;
                // The listener thread adds users under this same lock, so the list cannot change
                // during the scan. HandleInput and any broadcast it triggers run inside the lock.
                lock (Utility.mChatUsers)
                {
                    foreach (ChatUserItem lUser in Utility.mChatUsers)
                    {
                        // Available counts bytes already received, so this check never blocks.
                        // Users marked invalid are skipped until they are pruned below.
                        if (lUser.IsValidValue && lUser.ClientValue.Available > 0)
                        {
                            lHaveData = true;
                            HandleInput(lUser);
                        }
                    }
                }

                //	Always make sure that there are no invalid users lying arround before commencing with
                //	the next cycle. The odds of a user comming or going are always lower than in the timespan
                //		of a cycle.
                if (Utility.mChatUsers.GetInvalidIndex() >= 0)
                {
                    // Removal takes the lock so it cannot overlap the listener adding a user.
                    lock (Utility.mChatUsers)
                    {
                        Utility.mChatUsers.DeleteInvalidItems();
                    }
                }

                // Sleeps 100 ms only after a pass where no user had data, so while traffic flows
                // the loop keeps polling without pause.
                if (lHaveData == false)
                /// Sleep to save on CPU cycles if there is nothing for us to do...
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        //*************************************************************************************
        // Determines what data was received and then acts upon it
        //
        private void HandleInput(ChatUserItem user)
        {
            logger.Info("HandleInput:1: user=" + user.IdTagValue);

            // A null buffer means the read failed, and nothing is dispatched for this user.
            MessageBuffer lInBuf = user.ReadStream();
            if (lInBuf == null)
            {
                Utility.ConsoleLog(LogLevel.Error, "HandleInput: Read from '" + user.IdTagValue + "' failed, user will be deleted");
                return;
            }

            MessageBuffer lOutBuffer;
            MessageBuffer.BufferType lMsgType = lInBuf.MessageTypeValue;

            switch (lMsgType)
            {
                case MessageBuffer.BufferType.DATA:
                    BroadcastData(user.IdTagValue, lInBuf);
                    break;

                case MessageBuffer.BufferType.USERNAME:
                    Utility.ConsoleLog(LogLevel.Info, "Setting ID '" + user.IdTagValue + "' to user '" + lInBuf.UserValue + "'");
                    // Later DATA messages from this user are broadcast under this name instead of
                    // the endpoint-based tag given on connect.
                    user.IdTagValue = lInBuf.UserValue;


                    // We need to reply to the client to accept that he can start chatting...
                    lInBuf.Set(MessageBuffer.BufferType.DATA, "Server", "You are connected.");
                    // The incoming buffer is reused for the reply, which is now a DATA message
                    // from "Server".
                    if (!user.WriteStream(lInBuf))
                    {
                        Utility.ConsoleLog(LogLevel.Error, "HandleInput: Cannot write to " + user.IdTagValue);
                    }
                    break;

                case MessageBuffer.BufferType.DISCONNECT:
                    lOutBuffer = new MessageBuffer(MessageBuffer.BufferType.DISCONNECT, "Server", user.IdTagValue + " has disconnected");
                    // The announcement goes out as a DISCONNECT-type message whose sender is
                    // "Server".
                    BroadcastData("Server", lOutBuffer);
                    break;

                default:
                    break;
            }

            logger.Info("HandleInput: returning");
        }

        //*************************************************************************************
        // Sends message to all the other users
        //
        private void BroadcastData(string aIdTag, MessageBuffer aBuf)
        {
            logger.Info("BroadcastData:1: sender='" + aIdTag + "' sending msg '" + aBuf.ContentsValue + "'");
            // Copies the type and contents but stamps aIdTag as the sender. Any user name carried
            // in the incoming buffer is therefore not passed on.
            MessageBuffer lMsgBuf = new MessageBuffer(aBuf.MessageTypeValue, aIdTag, aBuf.ContentsValue);
            // No lock is taken here; both calls come from HandleInput while ReadLoop holds the
            // list lock. The sender is included, so it receives its own message.
            foreach (ChatUserItem lUser in Utility.mChatUsers)
            {
                if (lUser.IsValidValue)
                {
                    if (!lUser.WriteStream(lMsgBuf))
                    {
                        Utility.ConsoleLog(LogLevel.Error, "Cannot write to " + lUser.IdTagValue);
                    }
                }
            }
        }

    }
}
