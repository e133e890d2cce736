/*
 * Holds the user list shared by both threads and writes each log message to NLog and the console.
 */
using System;
using NLog;

namespace ChatSystem
{
    public static class Utility
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        public static ChatUserList mChatUsers;

        public static void ConsoleLog(LogLevel aLvl, String aText)
        {
            logger.Log(aLvl, aText);
            System.Console.WriteLine(aText);
        }
    }
}
