/*
 * Holds one chat participant as an id tag, a TcpClient connection and a validity flag, with
 * copying, logging, XML persistence and socket read and write helpers. Every constructor funnels
 * into Reset or Set, so fields are assigned in just those places. ToXML and FromXML go through
 * XmlSerializer, which skips the client, and WriteFile and ReadFile wrap them, so a file round
 * trip restores only the tag and flag. ReadStream and WriteStream move MessageBuffer bytes over
 * the client's network stream and clear the validity flag when they fail.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Net.Sockets;
using NLog;

namespace ChatSystem {
  [Serializable()]
  public class ChatUserItem {
    // constructors
    //
    public ChatUserItem(){
      // XmlSerializer also uses this parameterless constructor, so every deserialized item starts
      // from these defaults.
      Reset();
    }

    public ChatUserItem(  // constructor
        string       aIdTag
      , TcpClient    aClient
      , bool         aIsValid
    ){
      Set(aIdTag, aClient, aIsValid);
    }

    public ChatUserItem(ChatUserItem aItem) {  // copy constructor
      // Copies field by field, so the new item shares the same TcpClient object as aItem rather
      // than getting its own connection.
      Set(aItem);
    } 
    
    // Class variables
    //
    private string     mIdTag;
    private TcpClient  mClient;
    private bool       mIsValid;
    
    // Logger
    //
    private static Logger  logger = LogManager.GetCurrentClassLogger();
    public  static string  CLASS_NAME  = typeof(ChatUserItem).ToString();

    // Property accessors
    //
    public string IdTagValue {
      get { return mIdTag; }
      set { mIdTag = value; }
    }

    /// <summary>
    /// The connection is left out of XML, so a deserialized item keeps the fresh, unconnected
    /// client created by Reset.
    /// </summary>
    [XmlIgnore]
    public TcpClient ClientValue {
      get { return mClient; }
      set { mClient = value; }
    }

    public bool IsValidValue {
      get { return mIsValid; }
      set { mIsValid = value; }
    }

    public void Reset(){
      // For example, machine PC1 and user user1 give the tag "PC1-user1".
      this.mIdTag       = System.Environment.MachineName + "-" + System.Environment.UserName;
      // The default client is not connected, so stream calls on a reset item fail until a
      // connected client is assigned.
      this.mClient      = new TcpClient();
      this.mIsValid     = false;
    }

    public void Set(  // copy 
        string     aIdTag
      , TcpClient  aClient
      , bool       aIsValid
    ){
      this.mIdTag       = aIdTag;
      this.mClient      = aClient;
      this.mIsValid     = aIsValid;
    }
    public void Set(  // copy 
       ChatUserItem aFrom
     ) {
      // A null aFrom throws here, which ReadFile relies on to report an empty file as a failure.
      this.mIdTag       = aFrom.mIdTag;
      this.mClient      = aFrom.mClient;
      this.mIsValid     = aFrom.mIsValid;
    }

    // Class methods
    //
    public static string ToStringP(ChatUserItem aValue) {  // ToString for parameter which may be null
      // Lets callers log a possibly null item without checking first.
      if(aValue == null) {
        return "null";
      } else {
        return aValue.ToString();
      }
    }

    public override string ToString() {  // ToString for object data
      return    "IdTag='"       + mIdTag
              + "', mClient='"  + mClient.ToString()
              + "', mIsValid="  + mIsValid;
    } // ToString()

    public void Logit(LogLevel aLevel, string aIndent, string aHeader) {
      string t = LogitToString(aLevel,aIndent,aHeader);
      logger.Log(aLevel, t);
    }

    public void LogitL(LogLevel aLevel, string aIndent, string aHeader) {
      string t = LogitLToString(aLevel,aIndent,aHeader);
      logger.Log(aLevel, t);
    }

    public string LogitToString(LogLevel aLevel, string aIndent, string aHeader) {  // logit multi-line
      // Returns an empty string when the level is not enabled, and Logit then passes that empty
      // text to the logger.
      if(!IdLibrary.WithinLoggerLevel(aLevel)) {
        return "";
      }
      StringBuilder sb = new StringBuilder();
      
      sb = sb.AppendLine(aIndent + aHeader                                    );
      sb = sb.AppendLine(aIndent + "    ChatUserItem:"                        );
      sb = sb.AppendLine(aIndent + "        mIdTag='"     + mIdTag + "'"      );
      sb = sb.AppendLine(aIndent + "        mClient='"    + mClient.ToString() + "', mIsValid=" + mIsValid);
      // The last line uses Append instead of AppendLine, so the block has no trailing newline.
      sb = sb.Append(aIndent     + "    End of ChatUserItem"                   );
      
      return sb.ToString();
    } // LogitToString(aLevel,aIndent,aHeader)

    public string LogitLToString(LogLevel aLevel, string aIndent, string aHeader) {  // logit single-line
      if(!IdLibrary.WithinLoggerLevel(aLevel)) {
        return "";
      }
      string t;
      StringBuilder sb = new StringBuilder();

      // The single-line form leaves out the client and shows only the tag and flag.
      t =             "IdTag='"     + mIdTag
           + "', IsValid=" + mIsValid
          ;
      // The header and a separating space are added only when the header is non-empty.
      if(aHeader.Length > 0) {
        sb = sb.AppendLine(aIndent + aHeader + " " + t);
      } else {
        sb = sb.AppendLine(aIndent +                 t);
      }
      return sb.ToString();

    } // LogitLToString(aLevel,aIndent,aHeader)

    // XML IO
    //
    public string ToXML() {
      try {
        XmlSerializer s = new XmlSerializer(typeof(ChatUserItem));
        using(StringWriter t = new IdLibrary.Utf8StringWriter()) {
          s.Serialize(t, this);
          return t.ToString();
        }
      } catch(Exception ex) {
        logger.Error("ToXML: Exception '" + ex + "'");
        // Serialization errors are logged and rethrown wrapped; WriteFile catches them and returns
        // false.
        throw new Exception("ToXML", ex);
      }

    }

    public ChatUserItem FromXML(string xml){
      ChatUserItem newOne;
      // Null or empty input returns null without touching the serializer.
      if( (xml != null) && (xml.Length > 0) ) {
        try {
          XmlSerializer s = new XmlSerializer(typeof(ChatUserItem));
          XmlReaderSettings settings = new XmlReaderSettings();
          // With DTDs prohibited and no resolver, a document containing a DTD raises an exception,
          // which is then wrapped like any other parse error.
          settings.DtdProcessing = DtdProcessing.Prohibit;
          settings.XmlResolver   = null;
          using(XmlReader reader = XmlReader.Create(new StringReader(xml), settings)) {
            newOne = (ChatUserItem)s.Deserialize(reader);
          }
        } catch(Exception ex) {
          logger.Error("FromXML: Got exception '" + ex + "'");
          throw new Exception("FromXML", ex);
        }
      } else {
        newOne = null;
      }
      return newOne;
    }

    public bool WriteFile(string fileName) {
      try {
        // StreamWriter replaces any existing file with the new XML text.
        StreamWriter t = new StreamWriter(fileName);
        t.Write(ToXML());
        t.Close();
      } catch(Exception ex) {
         logger.Info("WriteFile: Got exception '" + ex + "'");
         return false;
      }
      return true;
    }

    public bool ReadFile(string fileName) {
      try {
        StreamReader t = new StreamReader(fileName);
        string      xml = t.ReadToEnd();
        t.Close();
        // An empty file makes FromXML return null and Set throw, so ReadFile returns false.
        ChatUserItem newOne = FromXML(xml);
        // The deserialized item came through the parameterless constructor, so this replaces the
        // current client with a new unconnected one while copying the tag and flag.
        Set(newOne);
      } catch(Exception ex) {
        logger.Info("ReadFile: Got exception '" + ex + "'");
        return false;
      }
      return true;
    }


    // Tester
    //
    public static bool Tester() {
      string   fName        = "testChatUser.xml";
      logger.Info("");
      logger.Info("Tester:1:");
      ChatUserItem fio;
      ChatUserItem fi2;
      ChatUserItem fi3;
      try {  // constructors
        // fio starts from Reset defaults and is the target of the later file read.
        fio       = new ChatUserItem();
        fi2       = BuildSample(1);
        // fi3 shares fi2's client, so logging either one shows the same connection.
        fi3       = new ChatUserItem(fi2);
      } catch(Exception ex) {
        logger.Error("Tester: Constructor test got ex: " + ex);
        return false;
      }

      try {  // logit and toString
        logger.Info("Tester: ToStringP(fi2)=[" + ToStringP(fi2) + "]");
        logger.Info("");
        fi2.Logit(LogLevel.Info,    "",      "Tester: Logit without indent:");
        fi3.LogitL(LogLevel.Info,  "   ", "Tester: LogitL with indent:");
      } catch(Exception ex) {
        logger.Error("Tester: Logit test got ex: " + ex);
        return false;
      }

      try {  // Read and write
        logger.Info("");
        bool ok;
        ok      = fi2.WriteFile(fName);
        if(!ok) {
          logger.Info("Tester: WriteFile(" + fName + ") failed, returning false");
          return false;
        }
        // After this read, fio holds tag "aaa" and flag false from sample 1, plus its own fresh
        // client.
        ok      = fio.ReadFile(fName);
        if(!ok) {
          logger.Info("Tester: Read " + fName + " failed, returning false");
          return false;
        }
        fio.Logit(LogLevel.Info, "", "Tester: Read " + fName + ":");

      } catch(Exception ex) {
        logger.Error("Tester: Read/Write test got ex: " + ex);
        return false;
      }

      logger.Info("Tester: tests completed successfully");
      return true;
    } // Tester

    public static ChatUserItem BuildSample(int aValue) {
      logger.Info("BuildSample: aValue='" + aValue + "'");
      string     lIdTag;
      TcpClient  lClient;
      ChatUserItem   fi;

      // Values 1, 2 and 3 select tags "aaa", "bbb" and "ccc"; any other value gives "unused".
      // Every sample is invalid and has an unconnected client.
      if( aValue == 1 ) {
        lIdTag   = "aaa"                                            ;
        lClient  = new TcpClient();
        fi = new ChatUserItem(lIdTag, lClient, false);
      } else if( aValue == 2 ) {
        lIdTag   = "bbb"                                            ;
        lClient  = new TcpClient();
        fi = new ChatUserItem(lIdTag, lClient, false);
      } else if( aValue == 3 ) {
        lIdTag   = "ccc"                                            ;
        lClient  = new TcpClient();
        fi = new ChatUserItem(lIdTag, lClient, false);
      } else {
        fi = new ChatUserItem("unused", new TcpClient(), false);
      }
      return fi;

    } // BuildSample

    public bool UpdateSample() {
      logger.Info("UpdateSample:1: mIdTag = bbb");
      // Sets the tag directly and always reports success.
      this.mIdTag   = "bbb"                                       ;
      return true;
    }

    public MessageBuffer ReadStream() {
      try {
        // GetStream throws on an unconnected client, which the catch below turns into a null
        // result and an invalid user.
        NetworkStream   netStream = mClient.GetStream();
        // Only bytes already buffered are read, so a message still in transit arrives in part, and
        // LoadFromByteArray decides whether that part is usable.
        int             numAvail  = mClient.Available;
        byte[]          readBytes = new byte [numAvail];
      
        logger.Info("ReadStream:1: " + numAvail + " bytes available");
        int readLen = netStream.Read(readBytes, 0, numAvail);
        // With nothing buffered, numAvail is 0, the read returns 0 and the user is marked invalid,
        // so this call needs pending data to succeed.
        if(readLen < 1) {
          logger.Error("ReadStream: Got empty read, dropping user " + IdTagValue);
          mIsValid = false;
          return null;
        }

        MessageBuffer.LogByteArray(readBytes, LogLevel.Info, "    ", "Bytes read in:");

        MessageBuffer msgBuf = new MessageBuffer();
        if(!msgBuf.LoadFromByteArray(readBytes)) {
          logger.Error("ReadStream: Failed to create message buffer, dropping user " + IdTagValue);
          mIsValid = false;
          return null;
        }

        msgBuf.LogitL(LogLevel.Info, "", "ReadStream: MsgBuf after read:");
        return msgBuf;

      } catch(Exception ex) {
        logger.Error("ReadStream:" + IdTagValue + ": Got ex: " + ex);
        mIsValid = false;
        return null;
      }
    }

    public bool WriteStream(MessageBuffer aBuf) {
      try {
        logger.Info("WriteStream:1: User " + IdTagValue + " sending msg [" + aBuf.ToString() + "]");

        NetworkStream netStream =  mClient.GetStream();
        // This branch returns false without clearing the validity flag, unlike the exception path.
        if (netStream == null) {
          logger.Error("WriteStream:1: User " + IdTagValue + " cannot get stream to server");
          return false;
        }
        
        // A null aBuf already throws when the entry log line calls ToString on it, so that case
        // reaches the catch and marks the user invalid.
        byte[] sendBytes = aBuf.SaveToByteArray();
        MessageBuffer.LogByteArray(sendBytes, LogLevel.Info, "    ", "Bytes about to be written:");

        netStream.Write(sendBytes, 0, sendBytes.Length);
        // Flushing after the single write sends the whole serialized buffer before the method
        // reports success.
        netStream.Flush();
        return true;

      } catch(Exception ex) {
        logger.Error("WriteStream:" + IdTagValue + ": Got ex: " + ex);
        mIsValid = false;
        return false;
      }
    }

  }
}
