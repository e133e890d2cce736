using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Collections;
using System.Net.Sockets;

namespace ChatSystem
{
    /// <summary>Library of general routines.
    /// </summary>
    public static class GeneralRoutines
    {
        /// <summary>Default value for chat server name that the user connects to.
        /// </summary>
        public const string DEFAULT_CHAT_SERVER = "localhost";
        /// <summary>Default value for the server port that the chat server runs on.
        /// </summary>
        public const int DEFAULT_SERVER_PORT = 8008;

        /// <summary>Format the given string into a shorter version if it is longer than the given max.
        /// <para>For example: "This is a really long string." and 13 will cause a return value
        /// of "This is a r..."
        /// </para>
        /// </summary>
        /// <param name="aValue">String value to operator on.</param>
        /// <param name="aMaxLen">Max length to format to, must be greater than 3.</param>
        /// <returns>Original value if it is shorter than the max length, else a truncated version of
        /// the original.
        /// </returns>
        public static string ShortString(string aValue, int aMaxLen)
        {
            // aValue must be non-null. A shortened result is exactly aMaxLen characters long. With
            // 13, the first 10 characters are kept and "..." is appended, giving "This is a ...".
            // An aMaxLen below 3 makes Substring throw.
            int stringLen = aValue.Length;
            // Take it easy if we are short enough
            if (stringLen <= aMaxLen)
            {
                return aValue;
            }

            // Else we are just too long, so truncate it to aMaxLen characters.
            return aValue.Substring(0, aMaxLen - 3) + "...";
        }
    }  // End, GeneralRoutines

    /// <summary>List of chat users with a current index and a header.
    /// </summary>
    [Serializable()]
    public class ChatUserList
    {
        /// <summary>Full name of this class.
        /// </summary>
        public static string CLASS_NAME = (typeof(ChatUserList)).ToString();
        /// <summary>Logger for this class.
        /// </summary>
        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();  // setup here for all methods in this class to use.

        private List<ChatUserItem> mTheList;
        /// <summary>
        /// Only its setter, Set and Reset change mCurIdx. AddItem and RemoveAt leave it alone, so
        /// after removing an earlier item it refers to the following one. It can also point past
        /// the end: Tester sets 2 on an empty list.
        /// </summary>
        private int mCurIdx;
        private string mHeader;


        public List<ChatUserItem> TheListValue
        {
           get { return mTheList; }
           set { mTheList = value; }
        }

        public int CurIdxValue
        {
           get { return mCurIdx; }
           set { mCurIdx = value; }
        }

        public string HeaderValue
        {
           get { return mHeader; }
           set { mHeader = value; }
        }

        /// <summary>Indexer method to return the user item at position index.  This is an
        /// overloaded [] method on this object that returns the UserItem at the given index
        /// position, similar to calling GetItem(idx).
        /// </summary>
        /// <param name="index">Index of user record desired.</param>
        /// <returns>ChatUserItem at index, and null if not found.</returns>
        [XmlIgnore]
        public ChatUserItem this[int index]
        {
            get
            {
        
                // An out-of-range read returns null instead of throwing.
                if (index < 0 || index >= mTheList.Count)
                {
                    return null;
                }
                return mTheList[index];
            }
            set
            {
                // An out-of-range write is silently ignored, so the indexer cannot append.
                if (index < 0 || index >= mTheList.Count)
                {
                    return;
                }
                mTheList[index] = value;
            }
        }
        
        /// <summary>Default constructor.
        /// </summary>
        public ChatUserList()
        {
            Reset();
        }
        
        /// <summary>Constructor with field values.
        /// </summary>
        /// <param name="aTheList">List of user items to copy.</param>
        /// <param name="aCurIdx">Current index.</param>
        /// <param name="aHeader">Header string for Base64 to server.</param>
        public ChatUserList(List<ChatUserItem> aTheList, int aCurIdx, string aHeader)
        {
            Set(aTheList, aCurIdx, aHeader);
        }
        
        /// <summary>Copy constructor.
        /// </summary>
        /// <param name="aItem">Instance to copy.</param>
        public ChatUserList(ChatUserList aItem)
        {
            Set(aItem);
        }
        
        /// <summary>Reset all fields to their default value.
        /// </summary>
        public void Reset()
        {
            mTheList = new List<ChatUserItem>();
            // -1 means there is no current item, and GetCurrentItem returns null for it.
            mCurIdx = -1;
            mHeader = "unused";
        }
        
        /// <summary>Sets our field values to given values.
        /// </summary>
        /// <param name="aTheList">List of user items to copy.</param>
        /// <param name="aCurIdx">Current index.</param>
        /// <param name="aHeader">Header string for Base64 to server.</param>
        public void Set(List<ChatUserItem> aTheList, int aCurIdx, string aHeader)
        {
            // Need to copy the list because we don't want to affect the source list
            mTheList = new List<ChatUserItem>(aTheList);
            // The new list holds the same item references as the source, so items are shared
            // between the two lists. Only adding or removing entries stays independent.
            mCurIdx = aCurIdx;
            mHeader = aHeader;
        }
        
        /// <summary>Copy assignment - -sets our field values to related values of given instance.
        /// </summary>
        /// <param name="aFrom">Instance to get field values to copy to this instance.</param>
        public void Set(ChatUserList aFrom)
        {
            // Need to copy the list because we don't want to affect the source list
            mTheList = new List<ChatUserItem>(aFrom.mTheList);
            // As in the other Set, the copied list shares its items with aFrom; only membership is
            // separate.
            mCurIdx = aFrom.mCurIdx;
            mHeader = aFrom.mHeader;
        }
        
        /// <summary>Add one user item to this list.
        /// </summary>
        /// <param name="item">Item to add to list.</param>
        public void AddItem(ChatUserItem item)
        {
            // The list stores a new instance built by the ChatUserItem copy constructor, not the
            // caller's object.
            ChatUserItem newItem = new ChatUserItem(item);
            mTheList.Add(newItem);
        }
        
        /// <summary>Return the number of items in this list.
        /// </summary>
        public int GetCount()
        {
            return (mTheList.Count);
        }
        
        /// <summary>Return the specified user item.
        /// </summary>
        /// <param name="idx">Index into array.</param>
        /// <returns>ChatUserItem at given position, and null if not found.</returns>
        public ChatUserItem GetItem(int idx)
        {
            if (idx >= mTheList.Count)
            {
                return null;
            }
            return (mTheList[idx]);
        }
        
        /// <summary>Remove the indexed item from the list.
        /// </summary>
        /// <param name="aIdx">Index of item to remove.</param>
        /// <returns>Status: true if removed, else false.</returns>
        public bool RemoveAt(int aIdx)
        {
            // Validate
            if (aIdx < 0 || aIdx >= mTheList.Count)
            {
                return false;
            }
        
            mTheList.RemoveAt(aIdx);
            return true;
        }
        
        /// <summary>Return a list iterator.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            // This iterates the live list, so adding or removing items during a foreach throws
            // InvalidOperationException from List<T>. foreach works on this class because it
            // exposes GetEnumerator. Items come out as object and are cast by the loop variable's
            // type.
            foreach (ChatUserItem uitem in mTheList)
                yield return uitem;
        }
        
        /// <summary>Return the index of the item with the given IdTag string, or -1.
        /// </summary>
        public int FindIdTag(string aValue)
        {
            for (int i = 0; i < mTheList.Count; i++)
            {
                ChatUserItem tItem = mTheList[i];
                // This is an ordinal, case-sensitive comparison, and the first match wins when
                // tags repeat.
                if (tItem.IdTagValue == aValue)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>Return the item with the given IdTag string, or null.
        /// </summary>
        public ChatUserItem GetIdTag(string aValue)
        {
            foreach (ChatUserItem p in mTheList)
            {
                if (p.IdTagValue == aValue)
                {
                    return p;
                }
            }
            return null;
        }

        /// <summary>Return the index of the item with the given client object, or -1.
        /// </summary>
        public int FindClient(TcpClient aValue)
        {
            for (int i = 0; i < mTheList.Count; i++)
            {
                ChatUserItem tItem = mTheList[i];
                // TcpClient does not overload ==, so only the same client object matches.
                if (tItem.ClientValue == aValue)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>Return the item with the given client object, or null.
        /// </summary>
        public ChatUserItem GetClient(TcpClient aValue)
        {
            foreach (ChatUserItem p in mTheList)
            {
                if (p.ClientValue == aValue)
                {
                    return p;
                }
            }
            return null;
        }

        /// <summary>Return the current item.
        /// </summary>
        public ChatUserItem GetCurrentItem()
        {
            if (mCurIdx < 0 || mCurIdx >= mTheList.Count)
            {
                return null;
            }
            return mTheList[mCurIdx];
        }
        
        /// <summary>Return a string with field values suitable for debugging.
        /// </summary>
        /// <param name="aValue">Value to log, can be null.</param>
        /// <returns>[null] if aValue is null, else aValue.ToString().</returns>
        public static string ToStringP(ChatUserList aValue)
        {
            if (aValue == null)
            {
                return "null";
            }
            return aValue.ToString();
        }
        
        /// <summary>Return a string with field values suitable for debugging.
        /// </summary>
        public override string ToString()
        {
            // List<T>.ToString prints the type name, not the items; LogitToString lists the items.
            return ("mTheList='" + mTheList.ToString() + "', mCurIdx=" + mCurIdx +
                ", mHeader='" + mHeader + "'");
        }

        /// <summary>Dump/display this instance.
        /// </summary>
        /// <param name="aLevel">Level to output at, controls amount of detail.</param>
        /// <param name="aIndent">How much to indent by.</param>
        /// <param name="aHeader">Additional information to show about this dump.</param>
        public void Logit(NLog.LogLevel aLevel, string aIndent, string aHeader)
        {
            string report = LogitToString(aLevel, aIndent, aHeader);
            logger.Log(aLevel, report);
        }

        /// <summary>Dump/display this instance with line feeds after each element.
        /// </summary>
        /// <param name="aLevel">Level to output at, controls amount of detail.</param>
        /// <param name="aIndent">How much to indent by.</param>
        /// <param name="aHeader">Additional information to show about this dump.</param>
        public void LogitL(NLog.LogLevel aLevel, string aIndent, string aHeader)
        {
            string report = LogitLToString(aLevel, aIndent, aHeader);
            logger.Log(aLevel, report);
        }

        /// <summary>Dump/display this instance to a string.
        /// </summary>
        /// <param name="aLevel">Level to output at, controls amount of detail.</param>
        /// <param name="aIndent">How much to indent by.</param>
        /// <param name="aHeader">Additional information to show about this dump.</param>
        /// <returns>A string containing any output.</returns>
        public string LogitToString(NLog.LogLevel aLevel, string aIndent, string aHeader)
        {
            // Skips building the dump when the level is off. Logit then passes the empty string to
            // a disabled level, so nothing is written.
            if (!IdLibrary.WithinLoggerLevel(aLevel))
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();

            sb.AppendLine();
            sb.AppendLine(aIndent + aHeader + " ChatUserList. CurIdx=" + mCurIdx + 
                ", item count=" + mTheList.Count + ":");
            for (int i = 0; i < mTheList.Count; i++)
            {
                sb.AppendLine(mTheList[i].LogitToString(aLevel, aIndent + "    ", "[" + i + "]:"));
            }
            sb.AppendLine(aIndent + "    mHeader='" + mHeader + "'");
            sb.Append(aIndent + "End of ChatUserList");
            return sb.ToString();
        }

        /// <summary>Dump/display this instance to a string with line feeds after each element.
        /// </summary>
        /// <param name="aLevel">Level to output at, controls amount of detail.</param>
        /// <param name="aIndent">How much to indent by.</param>
        /// <param name="aHeader">Additional information to show about this dump.</param>
        /// <returns>A string containing any output.</returns>
        public string LogitLToString(NLog.LogLevel aLevel, string aIndent, string aHeader)
        {
            if (!IdLibrary.WithinLoggerLevel(aLevel))
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();

            sb.AppendLine();
            sb.AppendLine(aIndent + aHeader + " ChatUserList. CurIdx=" + mCurIdx +
                ", item count=" + mTheList.Count + ":");
            for (int i = 0; i < mTheList.Count; i++)
            {
                sb.AppendLine(mTheList[i].LogitLToString(aLevel, aIndent + "    ", "[" + i + "]:"));
            }
            sb.AppendLine(aIndent + "    mHeader='" + mHeader + "'");
            sb.Append(aIndent + "End of ChatUserList");
            return sb.ToString();
        }

        /// <summary>Return the serialized version of this instance as an XML document.
        /// </summary>
        /// <returns>XML version of this instance; throws if serialization fails.</returns>
        public string ToXML()
        {
            try
            {
                // XmlSerializer writes the public read/write properties TheListValue, CurIdxValue
                // and HeaderValue. XmlIgnore keeps the indexer out.
                XmlSerializer serializer = new XmlSerializer(typeof(ChatUserList));
                using (StringWriter textWriter = new IdLibrary.Utf8StringWriter())
                {
                    serializer.Serialize(textWriter, this);
                    return textWriter.ToString();
                }
            }
            catch (Exception e)
            {
                logger.Error("ToXML: Exception '" + e + "'");
                throw new Exception("ToXML", e);
            }
        }

        /// <summary>Deserialize an XML string with values for this object and
        /// initialize this object with it.
        /// </summary>
        /// <param name="xml">Serialized version of this object with correct element names.</param>
        /// <returns>This object mirrored from the XML string, or null if the string is empty;
        /// throws if deserialization fails.</returns>
        public ChatUserList FromXML(string xml)
        {
            ChatUserList newOne = null;
            if (xml != null && xml.Length > 0)
            {
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(ChatUserList));
                    XmlReaderSettings settings = new XmlReaderSettings();
                    // A document containing a DOCTYPE is rejected with an exception. With no
                    // resolver, no external resource is fetched while parsing.
                    settings.DtdProcessing = DtdProcessing.Prohibit;
                    settings.XmlResolver = null;
                    using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings))
                    {
                        // The result is a new object and this instance is not changed; ReadFile is
                        // the way to load in place.
                        newOne = (ChatUserList)serializer.Deserialize(reader);
                    }
                }
                catch (Exception e)
                {
                    logger.Error("FromXML: Got exception '" + e + "'");
                    throw new Exception("FromXML", e);
                }
            }
            return (newOne);
        }

        /// <summary>Write this instance to an XML file.
        /// </summary>
        /// <param name="fileName">File name path to save to.</param>
        /// <returns>True for success, false if exception occurred.</returns>
        public bool WriteFile(string fileName)
        {
            try
            {
                // StreamWriter creates or overwrites the file and writes UTF-8 without a byte
                // order mark.
                StreamWriter sw = new StreamWriter(fileName);
                sw.Write(ToXML());
                sw.Close();
            }
            catch (Exception e)
            {
                logger.Info("WriteFile: Got exception '" + e + "'");
                return false;
            }
            return true;
        }

        /// <summary>Read this instance from an XML file.
        /// </summary>
        /// <param name="fileName">File name path to read from.</param>
        /// <returns>True for success, false if exception occurred.</returns>
        public bool ReadFile(string fileName)
        {
            try
            {
                StreamReader sr = new StreamReader(fileName);
                String xml = sr.ReadToEnd();
                sr.Close();
                // An empty file makes FromXML return null, Set then throws, and the catch reports
                // false. On success every field of this instance is replaced by the file's values.
                ChatUserList newOne = FromXML(xml);
                Set(newOne);
            }
            catch (Exception e)
            {
                logger.Info("ReadFile: Got exception '" + e + "'");
                return false;
            }
            return true;
        }

        /// <summary>Test routine for this class.
        /// </summary>
        /// <returns>True for success, else false</returns>
        public static bool Tester()
        {
            string xmlFileName = "testChatUser.xml";
            ChatUserList list, list2;

            // Build a fresh item, nulls are ok.
            try
            {
                logger.Info("");
                // CurIdx is 2 on an empty list, so GetCurrentItem returns null at this point.
                list = new ChatUserList(new List<ChatUserItem>(), 2, "bbb");
                ChatUserItem fi1 = ChatUserItem.BuildSample(1);
                list.AddItem(fi1);
                logger.Info("Tester:2: 1 item list string=[" + list.ToString() + "]");
                list2 = new ChatUserList(list);
                // list2 was built by the copy constructor and shares its item objects with list,
                // so the suffix also shows on list's item.
                foreach (ChatUserItem item in list2)
                {
                    // Modify each item in some way to see them uniquely.
                    item.IdTagValue += "_1";
                }
                ChatUserItem fi2 = ChatUserItem.BuildSample(2);
                list2.AddItem(fi2);
                ChatUserItem fi3 = ChatUserItem.BuildSample(3);
                list2.AddItem(fi3);
                list2.Logit(NLog.LogLevel.Info, "", "Tester:3: List2:");
            }
            catch (Exception e)
            {
                logger.Error("Tester: Build list section got ex: " + e);
                return (false);
            }

            try
            {
                list2.Logit(NLog.LogLevel.Info, "", "Tester:4: created list:");
                // A match on "aaa" counts as a test failure.
                int foundIdx = list2.FindIdTag("aaa");
                if (foundIdx >= 0)
                {
                    logger.Info("Tester: FindIdTag(aaa) succeeded, returning false");
                    return (false);
                }

                // Should succeed on first item
                foundIdx = list2.FindIdTag(list2[0].IdTagValue);
                if (foundIdx < 0)
                {
                    logger.Info("Tester:5: FindUpperID(list2[0].IdTagValue) failed, returning false");
                    return (false);
                }

                // foundIdx came from a successful search, so the bounds check in RemoveAt passes.
                bool success = list2.RemoveAt(foundIdx);
                if (!success)
                {
                    logger.Info("Tester:6: list2.RemoveAt(" + foundIdx + ") failed, returning false");
                    return (false);
                }

                list2.LogitL(NLog.LogLevel.Info, "", "Tester: After remove, list2:");
            }
            catch (Exception e)
            {
                logger.Error("Tester: Build list section got ex: " + e);
                return (false);
            }

            try
            {
                if (!list2.WriteFile(xmlFileName))
                {
                    logger.Info("Tester:7: list2 WriteFile(" + xmlFileName + ") failed, returning false");
                    return (false);
                }

                // Reading into list replaces all its fields with those written from list2.
                bool success = list.ReadFile(xmlFileName);
                if (!success)
                {
                    logger.Info("Tester:8: ReadFile(" + xmlFileName + ") failed, returning false");
                    return (false);
                }
                list.Logit(NLog.LogLevel.Info, "", "Tester:9: Read " + xmlFileName + ":");
            }
            catch (Exception e)
            {
                logger.Error("Tester: Read/Write list section got ex: " + e);
                return (false);
            }

            return (true); // worked
        }

        /// <summary>Build a sample list of item instances, or nulls.
        /// </summary>
        /// <param name="aUpperID">Optional upper id to test for in list.</param>
        /// <param name="aValue">Type wanted in list, or -1 for null list.</param>
        /// <returns>Created list with matching user item types in it.</returns>
        public static ChatUserList BuildSample(string aUpperID, int aValue)
        {
            ChatUserItem item;
            ChatUserList one = new ChatUserList(new List<ChatUserItem>(), 1, "aaa");

            // Only 1, 2 and 3 pass through; every other value builds three items from sample -1.
            if (aValue == 1 || aValue == 2 || aValue == 3)
            {
                item = ChatUserItem.BuildSample(aValue);
                one.AddItem(item);
                item = ChatUserItem.BuildSample(aValue);
                one.AddItem(item);
                item = ChatUserItem.BuildSample(aValue);
                one.AddItem(item);
            }
            else
            {
                item = ChatUserItem.BuildSample(-1);
                one.AddItem(item);
                item = ChatUserItem.BuildSample(-1);
                one.AddItem(item);
                item = ChatUserItem.BuildSample(-1);
                one.AddItem(item);
            }

            return one;
        }
        
        /// <summary>** Designed for testers.
        /// Update items in this instance to equivalents of the "sample" this
        /// class has defined in it.
        /// </summary>
        /// <returns>True for success, false if failure.</returns>
        public bool UpdateSample()
        {
            logger.Trace("UpdateSample:1:");
            // Stops at the first item that fails; items before it stay updated.
            foreach (ChatUserItem item in mTheList)
                if (!item.UpdateSample())
                {
                    return (false);
                }
            return (true); // completed successfully
        }

        /// <summary>Return the index of the item that has false validation status.
        /// </summary>
        /// <returns>Pos of first item that has false,  else -1 if all are true.</returns>
        public int GetInvalidIndex()
        {
            // The scan returns the lowest invalid position, which DeleteInvalidItems relies on to
            // remove items front to back.
            for (int i = 0; i < mTheList.Count; i++)
            {
                ChatUserItem tItem = mTheList[i];
                if (!tItem.IsValidValue)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>Remove all invalid items from the list.
        /// </summary>
        public void DeleteInvalidItems()
        {
            int invalidItem;

            // Each removal rescans from the start, so the cost is quadratic in list size. The loop
            // ends because every pass removes one item.
            while ((invalidItem = GetInvalidIndex()) != -1)
            {
                RemoveAt(invalidItem);
            }
        }

    }  // End, ChatUserList
    
    /// <summary>Message passed between chat clients and the server, with conversion to and
    /// from a byte array.
    /// </summary>
    public class MessageBuffer
    {
        /// <summary>Full name of this class.
        /// </summary>
        public static string CLASS_NAME = (typeof(MessageBuffer)).ToString();
        /// <summary>Logger for this class.
        /// </summary>
        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();  // setup here for all methods in this class to use.
        /// <summary>Character(s) to separate fields with.
        /// </summary>
        public const byte FieldSeparator = 0x0;

        /// <summary>Defines values for Message Type byte stored in buffer, lead byte.
        /// </summary>
        public enum BufferType : byte
        {
            /// <summary>Invalid, probably bad decoding.
            /// </summary>
            INVALID = 0x0,
            /// <summary>User name message for this connection.
            /// </summary>
            USERNAME = 0x1,
            /// <summary>Data message.
            /// </summary>
            DATA = 0x2,
            /// <summary>Disconnect message.
            /// </summary>
            DISCONNECT = 0x3,

        }


        private BufferType mMessageType;
        private string mUser;
        private string mContents;


        public BufferType MessageTypeValue
        {
            get { return mMessageType; }
            set { mMessageType = value; }
        }

        public string ContentsValue
        {
            get { return mContents; }
            set { mContents = value; }
        }

        public string UserValue
        {
            get { return mUser; }
            set { mUser = value; }
        }

        
        /// <summary>Default constructor.
        /// </summary>
        public MessageBuffer()
        {
            Reset();
        }
        
        /// <summary>Constructor with field values.
        /// </summary>
        /// <param name="aMessageType">Message type from this client//server or sent along
        /// to other clients.</param>
        /// <param name="aUser">User the message is to, if applicable, on server to client.</param>
        /// <param name="aContents">Message contents to send/return.</param>
        public MessageBuffer(BufferType aMessageType, string aUser, string aContents)
        {
            Set(aMessageType, aUser, aContents);
        }
        
        /// <summary>Copy constructor.
        /// </summary>
        /// <param name="aItem">Instance to copy.</param>
        public MessageBuffer(MessageBuffer aItem)
        {
            Set(aItem);
        }
        
        /// <summary>Reset all fields to their default value.
        /// </summary>
        public void Reset()
        {
            mMessageType = BufferType.INVALID;
            mUser = "";
            mContents = "";
        }
        
        /// <summary>Sets our field values to given values.
        /// </summary>
        /// <param name="aMessageType">Message type from this client//server or sent along
        /// to other clients.</param>
        /// <param name="aUser">User the message is to, if applicable, on server to client.</param>
        /// <param name="aContents">Message contents to send/return.</param>
        public void Set(BufferType aMessageType, string aUser, string aContents)
        {
            mMessageType = aMessageType;
            mUser = aUser;
            mContents = aContents;
        }
        
        /// <summary>Copy assignment - -sets our field values to related values of given instance.
        /// </summary>
        /// <param name="aFrom">Instance to get field values to copy to this instance.</param>
        public void Set(MessageBuffer aFrom)
        {
            mMessageType = aFrom.mMessageType;
            mUser = aFrom.mUser;
            mContents = aFrom.mContents;
        }
        
        /// <summary>Return a string with field values suitable for debugging.
        /// </summary>
        /// <param name="aValue">Value to log, can be null.</param>
        /// <returns>[null] if aValue is null, else aValue.ToString().</returns>
        public static string ToStringP(MessageBuffer aValue)
        {
            if (aValue == null)
            {
                return "null";
            }
            return aValue.ToString();
        }
        
        /// <summary>Return a string with field values suitable for debugging.
        /// </summary>
        public override string ToString()
        {
            return ("mMessageType=" + mMessageType + ", mUser='" + mUser +
                "', mContents='" + mContents + "'");
        }

        /// <summary>Dump/display this instance.
        /// </summary>
        /// <param name="aLevel">Level to output at, controls amount of detail.</param>
        /// <param name="aIndent">How much to indent by.</param>
        /// <param name="aHeader">Additional information to show about this dump.</param>
        public void Logit(NLog.LogLevel aLevel, string aIndent, string aHeader)
        {
            string report = LogitToString(aLevel, aIndent, aHeader);
            logger.Log(aLevel, report);
        }
        
        /// <summary>Dump/display this instance with line feeds after each element.
        /// </summary>
        /// <param name="aLevel">Level to output at, controls amount of detail.</param>
        /// <param name="aIndent">How much to indent by.</param>
        /// <param name="aHeader">Additional information to show about this dump.</param>
        public void LogitL(NLog.LogLevel aLevel, string aIndent, string aHeader)
        {
            string report = LogitLToString(aLevel, aIndent, aHeader);
            logger.Log(aLevel, report);
        }
        
        /// <summary>Dump/display this instance to a string.
        /// </summary>
        /// <param name="aLevel">Level to output at, controls amount of detail.</param>
        /// <param name="aIndent">How much to indent by.</param>
        /// <param name="aHeader">Additional information to show about this dump.</param>
        /// <returns>A string containing any output.</returns>
        public string LogitToString(NLog.LogLevel aLevel, string aIndent, string aHeader)
        {
            if (!IdLibrary.WithinLoggerLevel(aLevel))
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            // Unlike LogitLToString, this form prints the header and full contents on separate
            // lines, with no shortening.
            sb.AppendLine(aIndent + aHeader);
            sb.AppendLine(aIndent + "    MessageBuffer:");
            sb.AppendLine(aIndent + "        MessageType=" + mMessageType + 
                ", User='" + mUser + "'");
            sb.AppendLine(aIndent + "        Contents='" + mContents + "'");
            sb.Append(aIndent + "    End of MessageBuffer");
            return sb.ToString();
        }
        
        /// <summary>Dump/display this instance to a string on a single line.
        /// </summary>
        /// <param name="aLevel">Level to output at, controls amount of detail.</param>
        /// <param name="aIndent">How much to indent by.</param>
        /// <param name="aHeader">Additional information to show about this dump.</param>
        /// <returns>A string containing any output.</returns>
        public string LogitLToString(NLog.LogLevel aLevel, string aIndent, string aHeader)
        {
            if (!IdLibrary.WithinLoggerLevel(aLevel))
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            // Contents longer than 30 characters are cut to 27 characters plus "...".
            string data = "Type=" + mMessageType + ", User='" + mUser +
                "', Msg='" + GeneralRoutines.ShortString(mContents, 30) + "'";
            // aHeader must be non-null. An empty header puts the data straight after the indent.
            if (aHeader.Length > 0)
            {
                sb.AppendLine(aIndent + aHeader + " " + data);
            }
            else
            {
                sb.AppendLine(aIndent + data);
            }
            return sb.ToString();
        }
        
        /// <summary>Return the serialized version of this instance as an XML document.
        /// </summary>
        /// <returns>XML version of this instance; throws if serialization fails.</returns>
        public string ToXML()
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(MessageBuffer));
                using (StringWriter textWriter = new IdLibrary.Utf8StringWriter())
                {
                    serializer.Serialize(textWriter, this);
                    return textWriter.ToString();
                }
            }
            catch (Exception e)
            {
                logger.Error("ToXML: Exception '" + e + "'");
                throw new Exception("ToXML", e);
            }
        }
        
        /// <summary>Deserialize an XML string with values for this object and
        /// initialize this object with it.
        /// </summary>
        /// <param name="xml">Serialized version of this object with correct element names.</param>
        /// <returns>This object mirrored from the XML string, or null if the string is empty;
        /// throws if deserialization fails.</returns>
        public MessageBuffer FromXML(string xml)
        {
            MessageBuffer newOne = null;
            if (xml != null && xml.Length > 0)
            {
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(MessageBuffer));
                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.DtdProcessing = DtdProcessing.Prohibit;
                    settings.XmlResolver = null;
                    using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings))
                    {
                        // XmlSerializer needs the public parameterless constructor here and writes
                        // the enum by member name. The result is a new object, and this instance
                        // is left unchanged.
                        newOne = (MessageBuffer)serializer.Deserialize(reader);
                    }
                }
                catch (Exception e)
                {
                    logger.Error("FromXML: Got exception '" + e + "'");
                    throw new Exception("FromXML", e);
                }
            }
            return (newOne);
        }
        
        /// <summary>Write this instance to an XML file.
        /// </summary>
        /// <param name="fileName">File name path to save to.</param>
        /// <returns>True for success, false if exception occurred.</returns>
        public bool WriteFile(string fileName)
        {
            try
            {
                StreamWriter sw = new StreamWriter(fileName);
                sw.Write(ToXML());
                sw.Close();
            }
            catch (Exception e)
            {
                logger.Info("WriteFile: Got exception '" + e + "'");
                return false;
            }
            return true;
        }
        
        /// <summary>Read this instance from an XML file.
        /// </summary>
        /// <param name="fileName">File name path to read from.</param>
        /// <returns>True for success, false if exception occurred.</returns>
        public bool ReadFile(string fileName)
        {
            try
            {
                StreamReader sr = new StreamReader(fileName);
                String xml = sr.ReadToEnd();
                sr.Close();
                // An empty file makes FromXML return null, Set then throws, and the catch reports
                // false.
                MessageBuffer newOne = FromXML(xml);
                Set(newOne);
            }
            catch (Exception e)
            {
                logger.Info("ReadFile: Got exception '" + e + "'");
                return false;
            }
            return true;
        }

        /// <summary>Test routine for this class.
        /// </summary>
        /// <returns>True for success, else false</returns>
        public static bool Tester()
        {
            string xmlFileName = "testMessageBuffer.xml";

            logger.Info("");
            logger.Info("Tester:1:");
            bool readStatus;
            MessageBuffer fi1, fi2, fi3;

            // Build a fresh item, nulls are ok.
            try
            {
                fi1 = new MessageBuffer();
                fi2 = BuildSample(MessageBuffer.BufferType.DATA);
                // Strings are immutable, so fi3 changes independently of fi2 even though it starts
                // with the same string references.
                fi3 = new MessageBuffer(fi2);
            }
            catch (Exception e)
            {
                logger.Error("Tester: Constructor test got ex: " + e);
                return (false);
            }

            // Output test.
            try
            {
                logger.Info("Tester: ToStringP(fi2)=[" + ToStringP(fi2) + "]");
                logger.Info("");
                fi2.Logit(NLog.LogLevel.Info, "", "Tester: Logit without indent:");
                fi3.LogitL(NLog.LogLevel.Info, "   ", "Tester: LogitL with indent:");
            }
            catch (Exception e)
            {
                logger.Error("Tester: Logit test got ex: " + e);
                return (false);
            }

            // Write/Read test
            try
            {
                logger.Info("");
                if (!fi2.WriteFile(xmlFileName))
                {
                    logger.Info("Tester: WriteFile(" + xmlFileName + ") failed, returning false");
                    return (false);
                }

                // fi1 starts from the reset defaults, so a successful read shows the DATA sample
                // values written from fi2.
                readStatus = fi1.ReadFile(xmlFileName);
                if (!readStatus)
                {
                    logger.Info("Tester: Read " + xmlFileName + " failed, returning false");
                    return (false);
                }
                fi1.Logit(NLog.LogLevel.Info, "", "Tester: Read " + xmlFileName + ":");
            }
            catch (Exception e)
            {
                logger.Error("Tester: Read/Write test got ex: " + e);
                return (false);
            }
            logger.Info("Tester: tests completed successfully");
            return (true); // worked
        }
        
        /// <summary>Build a sample instance of type we represent, or nulls.
        /// </summary>
        /// <param name="aType">Type wanted in fields, or null instance.</param>
        /// <returns>Created object with matching type instance, or null
        /// version of object.</returns>
        public static MessageBuffer BuildSample(BufferType aType)
        {
            logger.Info("BuildSample: aType='" + aType + "'");            
            MessageBuffer one;

            // Any value other than INVALID, even a byte with no named member, gets contents "aaa".
            if (aType != BufferType.INVALID)
            {
                one = new MessageBuffer(aType, "user", "aaa");
            }
            else
            {
                one = new MessageBuffer(BufferType.INVALID, "user", "unused");
            }

            return one;
        }
        
        /// <summary>** Designed for testers.
        /// Update fields in this instance to equivalents of the "sample" this
        /// class has defined in it.
        /// </summary>
        /// <returns>True for success, false if failure.</returns>
        public bool UpdateSample()
        {
            logger.Info("UpdateSample:1: mMessageType = USERNAME");
            // Only the type changes; user and contents keep their values.
            mMessageType = BufferType.USERNAME;
            return (true); // completed successfully
        }

        /// <summary>Load this object with the given byte array, if it works.  This must be operated
        /// by the receiving partner!!!
        /// </summary>
        /// <param name="aInput">Byte array to load from.</param>
        /// <returns>True for success, else false</returns>
        public bool LoadFromByteArray(byte []aInput)
        {
            // Check inputs.
            if (aInput == null || aInput.Length < 1)
            {
                // Every message needs at least its type byte, so a zero-length array is rejected.
                logger.Error("LoadFromByteArray: Got null or empty input");
                return (false);
            }

            // Get MessageType
            BufferType tType = ByteToBufferType(aInput[0]);
            // Byte 0 and any byte above 3 both end up here. This object keeps its old values,
            // because fields are set only after the split succeeds.
            if (tType == BufferType.INVALID)
            {
                logger.Error("LoadFromByteArray: Got INVALID message type");
                return (false);
            }

            // Split into the two strings.
            string tUser, tContents;
            if (!SplitByFields(aInput, tType, out tUser, out tContents))
            {
                logger.Error("LoadFromByteArray: Unable to split by fields");
                return (false);
            }

            // We worked, so set this object.
            this.Set(tType, tUser, tContents);

            return (true); // completed successfully
        }

        /// <summary>Take the given input buffer and split into fields of byte arrays.
        /// </summary>
        /// <param name="aInput">Input buffer in native format.</param>
        /// <param name="aType">Type to operate on.</param>
        /// <param name="aUserField">Output field for UserField.</param>
        /// <param name="aContentsField">Output field for ContentsField.</param>
        /// <returns>True for success, else false</returns>
        private bool SplitByFields(byte []aInput, BufferType aType, out string aUserField, out string aContentsField)
        {
            // Initialize outputs to defaults in case of failure.
            aUserField = "UserError";
            // The out parameters hold these placeholders whenever false is returned;
            // LoadFromByteArray does not use them in that case.
            aContentsField = "ContentsError";

            try
            {
                List<byte[]> listFields = new List<byte[]>();

                // Index 0 holds the message type byte, so field scanning starts at 1.
                int fromIdx = 1;
                int i;
                for (i = fromIdx ; i < aInput.Length; i++)
                {
                    // Is this a separator?
                    if (aInput[i] == FieldSeparator)
                    {
                        byte []newFieldValue = new byte[i - fromIdx];
                        Buffer.BlockCopy(aInput, fromIdx, newFieldValue, 0, newFieldValue.Length);
                        listFields.Add(newFieldValue);
                        fromIdx = i + 1;
                    }
                }
                // After the loop, i equals aInput.Length and fromIdx never exceeds it. So the
                // bytes after the last separator are always added as a final field, even when
                // there are none. For 02 'u' 00 'a' the fields are "u" and "a"; for 02 'u' 00 they
                // are "u" and "".
                if (fromIdx <= i)
                {
                    // Last value, or only value if no representations of FieldSeparator
                    byte []newFieldValue = new byte[i - fromIdx];
                    Buffer.BlockCopy(aInput, fromIdx, newFieldValue, 0, newFieldValue.Length);
                    listFields.Add(newFieldValue);
                }

                // At least one 0x00 separator is required. A buffer holding only the type byte
                // yields one empty field and fails here. Fields past the second are dropped, so a
                // 0x00 inside the contents cuts them short at that byte.
                if (listFields.Count < 2)
                {
                    logger.Error("SplitByFields: Record has less than 2 fields, returning false");
                    return (false);
                }

                // Convert the fields to strings.
                aUserField = Encoding.ASCII.GetString(listFields[0]);
                aContentsField = Encoding.ASCII.GetString(listFields[1]);

                logger.Info("SplitByFields:3: returning aUserField='" + aUserField + "', aContentsField='" + aContentsField + "'");
                return (true);
            }
            catch (Exception e)
            {
                logger.Error("SplitByFields: got ex: " + e);
                return (false);
            }
        }

        /// <summary>Take the defined struct and create a byte array for it.
        /// </summary>
        /// <returns>Created byte array, maybe null if problem.</returns>
        public byte []SaveToByteArray()
        {
            byte []returnValue;            // Created byte array to return.

            // Convert each to a byte array.
            byte []userBytes = Encoding.ASCII.GetBytes(mUser);
            // Encoding.ASCII turns every character above 127 into '?', so non-ASCII text does not
            // survive the round trip. Both strings must be non-null or GetBytes throws; Set and
            // the properties accept null.
            byte []contentsBytes = Encoding.ASCII.GetBytes(mContents);

            // Now, we can determine the total size we need.
            // One byte for the message type and one for the separator between the strings.
            int bufLen = userBytes.Length + contentsBytes.Length + 1 + 1;
            // The layout is [type][user bytes][0x00][contents bytes]. For DATA, "user", "aaa" the
            // buffer is 4 + 3 + 1 + 1 = 9 bytes: 02 75 73 65 72 00 61 61 61. The user string must
            // not contain a NUL character, because the reader takes the first 0x00 as the
            // separator.
            returnValue = new byte[bufLen];

            // This runs at Info level on every call, as does the dump below, so every message sent
            // is logged in full when Info is enabled.
            logger.Info("SaveToByteArray: uLen=" + userBytes.Length + ", cLen=" + contentsBytes.Length + ", bufLen=" + bufLen);

            // Set message type.
            returnValue[0] = (byte)mMessageType;
            // Do the user copy.
            Buffer.BlockCopy(userBytes, 0, returnValue, 1, userBytes.Length);

            // Insert separator byte value of 0.
            returnValue[userBytes.Length + 1] = FieldSeparator;

            // Do the Contents copy - just append it to the encoded UserField.
            int fromIdx = userBytes.Length + 2;
            // Contents begin right after the separator at userBytes.Length + 2, which is index 6
            // for "user".
            Buffer.BlockCopy(contentsBytes, 0, returnValue, fromIdx, contentsBytes.Length);

            // Not required for server, but always good to see what is being worked on.
            LogByteArray(returnValue, NLog.LogLevel.Info, "", "SaveTo: Bytes to send:");

            return returnValue;
        }

        /// <summary>Parameterless overload; does nothing.
        /// </summary>
        public static void LogByteArray()
        {
        }

        /// <summary>Output the given byte array in logger for debugging.
        /// </summary>
        /// <param name="aValue">Byte array from socket to dump.</param>
        /// <param name="aLevel">Logging level to use.</param>
        /// <param name="aIndent">How much to indent by.</param>
        /// <param name="aHeader">Message before bytes.</param>
        public static void LogByteArray(byte []aValue, NLog.LogLevel aLevel, string aIndent, string aHeader)
        {
            string report = LogByteArrayToString(aValue, aLevel, aIndent, aHeader);

            logger.Log(aLevel, report);
        }

        /// <summary>Output the given byte array in logger for debugging.
        /// </summary>
        /// <param name="aValue">Byte array from socket to dump.</param>
        /// <param name="aLevel">Logging level to use.</param>
        /// <param name="aIndent">How much to indent by.</param>
        /// <param name="aHeader">Message before bytes.</param>
        /// <returns>Output string</returns>
        public static string LogByteArrayToString(byte[] aValue, NLog.LogLevel aLevel, string aIndent, string aHeader)
        {
            const int numPerRow = 16;

            if (!IdLibrary.WithinLoggerLevel(aLevel))
            {
                    return "";
            }

            StringBuilder sb = new StringBuilder();
            int i;
            StringBuilder aChars = new StringBuilder();
            StringBuilder bytes = new StringBuilder();
            // aValue must be non-null. It is first read here, after the level check has passed.
            sb.AppendLine(aIndent + aHeader + "    Byte Count=" + aValue.Length);
            for (i = 0; i < aValue.Length; i++)
            {
                // A row is written out only when the next one starts, so the final partial or full
                // row is flushed after the loop.
                if (i % numPerRow == 0)
                {
                    if (i != 0)
                    {
                        sb.AppendLine(string.Format(" {0}    {1}", bytes.ToString(), aChars.ToString()));
                    }
                    aChars.Clear();
                    bytes.Clear();
                    // Each row starts with its offset right-aligned in seven places, for example
                    // "[     16]".
                    string sval = string.Format("[{0,7}]", i);
                    sb.Append(sval);
                }
                // Only printable ASCII (32 to 126) is shown as a character; every other byte shows
                // as '.'.
                if (aValue[i] >= 32 && aValue[i] < 127)
                {
                    aChars.Append(((char)aValue[i]).ToString());
                }
                else
                {
                    aChars.Append(".");
                }
                bytes.Append(string.Format(" {0,3}", aValue[i]));
            }
            if (bytes.Length > 0)
            {
                int numRem;
                // Pads the last row so its character column lines up with full rows; each byte
                // takes four characters (" {0,3}"). With 20 bytes, the second row holds 4 bytes
                // and gets 12 * 4 = 48 spaces. numRem is at most 16, so the space literal must
                // hold at least 64 characters.
                numRem = numPerRow - i % numPerRow;
                bytes.Append("                                                                                               ".Substring(0, 4 * numRem));
                sb.AppendLine(string.Format(" {0}    {1}", bytes.ToString(), aChars.ToString()));
            }
            else
            {
                // An empty array produces only the header line followed by a blank line.
                sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>Convert a byte into a BufferType.
        /// </summary>
        /// <param name="aType">Byte to convert, if possible.</param>
        /// <returns>Matching type, or INVALID if problem.</returns>
        public static BufferType ByteToBufferType(byte aType)
        {
            try
            {
                // aType is a byte, the same underlying type as BufferType. Enum.IsDefined throws
                // ArgumentException for a value of another integral type, and the catch maps any
                // throw to INVALID.
                if (!Enum.IsDefined(typeof(BufferType), aType))
                {
                    return (BufferType.INVALID);
                }
                return ((BufferType)aType);
            }
            catch (Exception)
            {
                return (BufferType.INVALID);
            }
        }

    }  // End, MessageBuffer
    
    /// <summary>Shared helper routines for logging and id results.
    /// </summary>
    [Serializable()]
    public class IdLibrary
    {
        /// <summary>Full name of this class.
        /// </summary>
        public static string CLASS_NAME = (typeof(IdLibrary)).ToString();
        /// <summary>Logger for this class.
        /// </summary>
        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();  // setup here for all methods in this class to use.

        /// <summary>Result values of an id operation.
        /// </summary>
        public enum TriResult : int
        {
            SUCCESS = 0,
            NOTFOUND = 1,
            FAIL = 2,
        }

        /// <summary>Return true if the given result is anything other than SUCCESS.
        /// </summary>
        /// <param name="aResult">Result to check.</param>
        /// <returns>True if the result is an error.</returns>
        public static bool AnyIdError(TriResult aResult)
        {
            // NOTFOUND counts as an error as well as FAIL.
            if (aResult != TriResult.SUCCESS)
            {
                return true;
            }
            return false;
        }

        /// <summary>Determine if the current log level is within the given requested level
        /// so our code can skip assembling the string.
        /// </summary>
        /// <param name="aLevel">Desired level.</param>
        /// <returns>True if we are to output at aLevel.</returns>
        public static bool WithinLoggerLevel(NLog.LogLevel aLevel)
        {
            // The enabled flags come from IdLibrary's own logger, not from the logger of the class
            // doing the dump. Only logging rules that apply to IdLibrary decide whether a dump
            // string is built.
            if (aLevel == NLog.LogLevel.Trace && logger.IsTraceEnabled)
            {
                return true;
            }
            if (aLevel == NLog.LogLevel.Debug && logger.IsDebugEnabled)
            {
                return true;
            }
            if (aLevel == NLog.LogLevel.Info && logger.IsInfoEnabled)
            {
                return true;
            }
            if (aLevel == NLog.LogLevel.Warn && logger.IsWarnEnabled)
            {
                return true;
            }
            // Error counts as enabled regardless of configuration. Fatal and any other level
            // return false, so dumps requested at Fatal come back empty.
            if (aLevel == NLog.LogLevel.Error)
            {
                return true;
            }
            return false;
        }

        /// <summary>Default constructor.
        /// </summary>
        public IdLibrary()
        {
        }

        #region Utf8StringWriter

        /// <summary>Utf-8 instance of StringWriter used in this file instead of global file version
        /// to remove duplicate code in all files of a namespace.
        /// </summary>
        public class Utf8StringWriter : StringWriter
        {
            /// <summary>Encoding override.
            /// </summary>
            public override Encoding Encoding
            {
                // StringWriter reports UTF-16 by default, and XmlSerializer writes that encoding
                // name into the XML declaration. This override makes the declaration say utf-8.
                // The returned value is still an ordinary .NET string.
                get { return Encoding.UTF8; }
            }
        }

        #endregion Utf8StringWriter
    }  // End, IdLibrary

}
