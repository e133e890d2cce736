/*
 * Runs the real server as a child process and drives it over TCP as chat clients would, checking
 * each reply byte for byte against the wire format. ServerFixture copies the build output to a
 * temp folder, starts DalbeVan.dll there with its stdout captured, and waits until the console
 * shows the listener accepting; all ServerTests share that one process and read its console and
 * log to confirm events on the server side. Tests open their own clients and never close them, so
 * later tests run with earlier connections still held. ListenWorkerTests starts a ListenWorker
 * directly on a thread and checks how it ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace ChatSystem.Tests
{
    //*************************************************************************************
    // Starts the built server (Program.Main) once for all server tests, from a copy of its
    // folder so that its DalbeVan.log is its own, and ends it afterwards
    //
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// The temp copy of the build output; tests read DalbeVan.log from here.
        /// </summary>
        public string mFolder;
        /// <summary>
        /// Every stdout line the server prints, appended from the output-reading thread, so every
        /// access goes through a lock on this list.
        /// </summary>
        public List<string> mConsole = new List<string>();
        private Process mServer;

        public ServerFixture()
        {
            mFolder = Directory.CreateTempSubdirectory("DalbeVan").FullName;
            foreach (string lFile in Directory.GetFiles(AppContext.BaseDirectory))
            {
                // Copying the whole output folder gives the server its dll, its dependencies and a
                // working folder of its own.
                File.Copy(lFile, Path.Combine(mFolder, Path.GetFileName(lFile)));
            }

            ProcessStartInfo lInfo = new ProcessStartInfo("dotnet", "DalbeVan.dll");
            lInfo.WorkingDirectory = mFolder;
            lInfo.RedirectStandardOutput = true;
            mServer = Process.Start(lInfo);
            // Lines arrive on another thread; the null Data that marks end of stream is added too.
            mServer.OutputDataReceived += (aSender, aLine) => { lock (mConsole) { mConsole.Add(aLine.Data); } };
            mServer.BeginOutputReadLine();
            // Construction blocks until the server prints this exact line, so no test connects
            // before it listens.
            Assert.True(WaitFor(() => ConsoleHas("DoWork: Calling AcceptTcpClient...")), "the server did not start listening");
        }

        public bool ConsoleHas(string aText)
        {
            lock (mConsole)
            {
                return mConsole.Contains(aText);
            }
        }

        public static bool WaitFor(Func<bool> aCondition)
        {
            // Polls up to 100 times with 100 ms sleeps, about 10 seconds, then tests once more so
            // the result reflects the final state.
            for (int i = 0; i < 100 && !aCondition(); i++)
            {
                Thread.Sleep(100);
            }
            return aCondition();
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree; waiting for exit lets the folder and its
            // files be deleted.
            mServer.Kill(true);
            mServer.WaitForExit();
            Directory.Delete(mFolder, true);
        }
    }

    //*************************************************************************************
    // The server's jobs, talked to over localhost:8008 as a chat client does
    //
    [Collection("Port 8008")]
    public class ServerTests : IClassFixture<ServerFixture>
    {
        private ServerFixture mFixture;

        public ServerTests(ServerFixture aFixture)
        {
            mFixture = aFixture;
        }

        // The wire format: type byte, user name, 0 byte, contents, ASCII.
        private static byte[] Wire(byte aType, string aUser, string aContents)
        {
            // Casting the byte to char and ASCII-encoding gives back that same byte for values
            // below 128, e.g. Wire(2, "bob", "hi") yields 2, 'b', 'o', 'b', 0, 'h', 'i'.
            return Encoding.ASCII.GetBytes((char)aType + aUser + "\0" + aContents);
        }

        private static TcpClient[] Connect(int aCount)
        {
            TcpClient[] lClients = new TcpClient[aCount];
            for (int i = 0; i < aCount; i++)
            {
                lClients[i] = new TcpClient(GeneralRoutines.DEFAULT_CHAT_SERVER, GeneralRoutines.DEFAULT_SERVER_PORT);
                // The 5 s timeout turns a missing reply into an exception instead of a hang.
                lClients[i].ReceiveTimeout = 5000;
            }
            // The pause gives the server time to accept and register every new connection before
            // the caller sends.
            Thread.Sleep(300);
            return lClients;
        }

        private static void Send(TcpClient aClient, byte[] aBytes)
        {
            aClient.GetStream().Write(aBytes, 0, aBytes.Length);
        }

        private static byte[] Receive(TcpClient aClient)
        {
            byte[] lBuf = new byte[4096];
            // One Read is taken as one whole message, so the tests rely on each reply arriving in
            // one piece and within 4096 bytes.
            int lLen = aClient.GetStream().Read(lBuf, 0, lBuf.Length);
            return lBuf[..lLen];
        }

        private static void SetName(TcpClient aClient, string aName)
        {
            Send(aClient, Wire(1, aName, ""));
            // The server answers a type 1 message with a type 2 message from "Server".
            Assert.Equal(Wire(2, "Server", "You are connected."), Receive(aClient));
        }

        private static void NothingMore(TcpClient aClient)
        {
            // Waits half a second, then requires that no bytes are pending, showing the server
            // sent this client nothing.
            Thread.Sleep(500);
            Assert.Equal(0, aClient.Available);
        }

        [Fact]
        public void StartAcceptsSeveralClientsAtOnce()
        {
            TcpClient[] lClients = Connect(3);
            for (int i = 0; i < lClients.Length; i++)
            {
                SetName(lClients[i], "start" + i);
            }
        }

        [Fact]
        public void ClientsConnectWhileAUserChats()
        {
            TcpClient[] lClients = Connect(1);
            SetName(lClients[0], "talker");
            // Each round sends a message and opens one more connection before reading the echo, so
            // accepting clients and relaying chat must overlap; 40 rounds give many chances for
            // one to block the other.
            TcpClient[] lLate = new TcpClient[40];
            for (int i = 0; i < lLate.Length; i++)
            {
                Send(lClients[0], Wire(2, "talker", "hi"));
                lLate[i] = new TcpClient(GeneralRoutines.DEFAULT_CHAT_SERVER, GeneralRoutines.DEFAULT_SERVER_PORT);
                Assert.Equal(Wire(2, "talker", "hi"), Receive(lClients[0]));
            }
            // A final client must still have its name answered after all of this.
            SetName(Connect(1)[0], "late");
        }

        [Fact]
        public void UserNameIsAnsweredToThatClientAlone()
        {
            TcpClient[] lClients = Connect(2);
            SetName(lClients[0], "alice");
            NothingMore(lClients[1]);
        }

        [Fact]
        public void DataGoesToEveryUserUnderTheSendersName()
        {
            TcpClient[] lClients = Connect(2);
            SetName(lClients[0], "ann");
            SetName(lClients[1], "bob");

            // The user field sent is not used: the relay carries the name registered by SetName,
            // and the sender gets its own message too.
            Send(lClients[1], Wire(2, "someone", "hello all"));
            Assert.Equal(Wire(2, "bob", "hello all"), Receive(lClients[0]));
            Assert.Equal(Wire(2, "bob", "hello all"), Receive(lClients[1]));
        }

        [Fact]
        public void DisconnectIsAnnouncedToEveryUser()
        {
            TcpClient[] lClients = Connect(2);
            SetName(lClients[0], "dan");
            SetName(lClients[1], "carol");

            // Type 3 leads the server to announce under the name Server to both clients, sender
            // included.
            Send(lClients[1], Wire(3, "carol", ""));
            Assert.Equal(Wire(3, "Server", "carol has disconnected"), Receive(lClients[0]));
            Assert.Equal(Wire(3, "Server", "carol has disconnected"), Receive(lClients[1]));
        }

        [Fact]
        public void MalformedMessageDropsOnlyItsSender()
        {
            TcpClient[] lClients = Connect(2);
            SetName(lClients[0], "eve");
            SetName(lClients[1], "mallory");

            // Type 7 is refused, so only this sender is dropped, as the console line confirms; the
            // other user keeps chatting while the dropped one receives nothing.
            Send(lClients[1], Wire(7, "mallory", "bad type"));
            Assert.True(ServerFixture.WaitFor(() => mFixture.ConsoleHas("HandleInput: Read from 'mallory' failed, user will be deleted")));

            Send(lClients[0], Wire(2, "eve", "still here"));
            Assert.Equal(Wire(2, "eve", "still here"), Receive(lClients[0]));
            NothingMore(lClients[1]);
        }

        [Fact]
        public void TrafficIsWrittenToTheLog()
        {
            TcpClient[] lClients = Connect(1);
            SetName(lClients[0], "logger");

            string lLog = Path.Combine(mFixture.mFolder, "DalbeVan.log");
            // The log is opened with shared access because the running server still holds it open
            // for writing.
            Assert.True(ServerFixture.WaitFor(() => ReadShared(lLog).Contains("HandleInput:1: user=")));
        }

        private static string ReadShared(string aPath)
        {
            using (StreamReader lReader = new StreamReader(new FileStream(aPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return lReader.ReadToEnd();
            }
        }
    }

    //*************************************************************************************
    // The listener's shutdown as DalbeVan.Run does it: RequestStop, then Abort if still alive
    //
    [Collection("Port 8008")]
    public class ListenWorkerTests
    {
        [Fact]
        public void AbortEndsAWorkerThatIsStillListening()
        {
            ListenWorker lWorker = new ListenWorker();
            Thread lThread = new Thread(lWorker.DoWork);
            lThread.Start();
            Thread.Sleep(500);
            // RequestStop alone does not end a worker blocked waiting for a connection: the thread
            // must still be alive after 1.5 s.
            lWorker.RequestStop();
            Assert.False(lThread.Join(1500));

            // Abort must then release the thread within 5 s.
            lWorker.Abort();
            Assert.True(lThread.Join(5000));
        }
    }
}
