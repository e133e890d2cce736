/*
 * Checks the chat library's pieces without a server: MessageBuffer's byte form and the inputs it
 * refuses, the XML files that ChatUserItem, ChatUserList and MessageBuffer write and read back,
 * the list's lookups and pruning, and GeneralRoutines.ShortString. Each file test writes a fresh
 * temp file and reads it into a newly constructed object, so a pass shows the fields came from the
 * file and not from the writer. A failed read is expected to leave an object exactly as its
 * constructor set it.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ChatSystem.Tests
{
    //*************************************************************************************
    // The byte protocol, the XML files and the user list rules that the server rests on.
    // One class, so that the Testers, which all write testChatUser.xml, never run at once.
    //
    public class ChatSystemTests
    {
        [Fact]
        public void MessageBufferRoundTripsThroughItsBytes()
        {
            byte[] lBytes = new MessageBuffer(MessageBuffer.BufferType.DATA, "bob", "hi there").SaveToByteArray();
            // The expected bytes are the type byte 2 for DATA, the user name, a 0 byte as
            // separator, then the contents with no terminator.
            Assert.Equal(Encoding.ASCII.GetBytes("\u0002bob\0hi there"), lBytes);

            MessageBuffer lBuf = new MessageBuffer();
            // Loading into a default-constructed buffer shows that every field comes from the
            // bytes alone.
            Assert.True(lBuf.LoadFromByteArray(lBytes));
            Assert.Equal(MessageBuffer.BufferType.DATA, lBuf.MessageTypeValue);
            Assert.Equal("bob", lBuf.UserValue);
            Assert.Equal("hi there", lBuf.ContentsValue);
        }

        [Fact]
        public void MessageBufferRefusesMalformedBytesAndAcceptsEmptyContents()
        {
            MessageBuffer lBuf = new MessageBuffer();
            // Each of these is rejected: no bytes at all, type byte 0, type byte 7, and a name
            // with no 0 separator, so the 0 byte is what splits name from contents.
            Assert.False(lBuf.LoadFromByteArray(new byte[0]));
            Assert.False(lBuf.LoadFromByteArray(Encoding.ASCII.GetBytes("\u0000bob\0hi")));
            Assert.False(lBuf.LoadFromByteArray(Encoding.ASCII.GetBytes("\u0007bob\0hi")));
            Assert.False(lBuf.LoadFromByteArray(Encoding.ASCII.GetBytes("\u0002bob hi")));

            // A 0 byte at the very end is enough: the contents after it are empty, not missing,
            // and type byte 1 maps to USERNAME.
            Assert.True(lBuf.LoadFromByteArray(Encoding.ASCII.GetBytes("\u0001alice\0")));
            Assert.Equal(MessageBuffer.BufferType.USERNAME, lBuf.MessageTypeValue);
            Assert.Equal("alice", lBuf.UserValue);
            Assert.Equal("", lBuf.ContentsValue);
        }

        [Fact]
        public void ChatUserItemKeepsIdTagAndIsValidThroughAFile()
        {
            string lFile = Path.GetTempFileName();
            // The TcpClient is never connected; only the id tag and the validity flag given as
            // third argument are checked after the round trip.
            Assert.True(new ChatUserItem("alice", new TcpClient(), true).WriteFile(lFile));

            ChatUserItem lRead = new ChatUserItem();
            Assert.True(lRead.ReadFile(lFile));
            Assert.Equal("alice", lRead.IdTagValue);
            Assert.True(lRead.IsValidValue);
            Assert.True(ChatUserItem.Tester());
        }

        [Fact]
        public void ChatUserListKeepsItsItemsThroughAFile()
        {
            string lFile = Path.GetTempFileName();
            // The constructor's second and third arguments come back as CurIdxValue and
            // HeaderValue after the read, so they are stored in the file along with the items.
            ChatUserList lList = new ChatUserList(new List<ChatUserItem>(), 1, "head");
            lList.AddItem(new ChatUserItem("aaa", new TcpClient(), true));
            // This item is built not valid, yet it is written and read back like the other, so
            // WriteFile keeps invalid items.
            lList.AddItem(new ChatUserItem("bbb", new TcpClient(), false));
            Assert.True(lList.WriteFile(lFile));

            ChatUserList lRead = new ChatUserList();
            Assert.True(lRead.ReadFile(lFile));
            Assert.Equal(2, lRead.GetCount());
            // The file keeps insertion order: index 0 is the first item added.
            Assert.Equal("aaa", lRead[0].IdTagValue);
            Assert.Equal("bbb", lRead[1].IdTagValue);
            Assert.Equal(1, lRead.CurIdxValue);
            Assert.Equal("head", lRead.HeaderValue);
            Assert.True(ChatUserList.Tester());
        }

        [Fact]
        public void MessageBufferKeepsItsFieldsThroughAFile()
        {
            string lFile = Path.GetTempFileName();
            Assert.True(new MessageBuffer(MessageBuffer.BufferType.DISCONNECT, "carol", "bye").WriteFile(lFile));

            MessageBuffer lRead = new MessageBuffer();
            Assert.True(lRead.ReadFile(lFile));
            Assert.Equal(MessageBuffer.BufferType.DISCONNECT, lRead.MessageTypeValue);
            Assert.Equal("carol", lRead.UserValue);
            Assert.Equal("bye", lRead.ContentsValue);
            Assert.True(MessageBuffer.Tester());
        }

        [Fact]
        public void ReadFileOfAMissingFileFailsAndKeepsTheObject()
        {
            string lMissing = Path.Combine(Path.GetTempPath(), "DalbeVanNoSuchFile.xml");
            ChatUserItem lItem = new ChatUserItem("alice", null, true);
            // A failed ReadFile must leave the constructor's values untouched; the same is checked
            // for the list and the buffer below.
            Assert.False(lItem.ReadFile(lMissing));
            Assert.Equal("alice", lItem.IdTagValue);

            ChatUserList lList = new ChatUserList(new List<ChatUserItem>(), 4, "head");
            Assert.False(lList.ReadFile(lMissing));
            Assert.Equal(4, lList.CurIdxValue);
            Assert.Equal("head", lList.HeaderValue);

            MessageBuffer lBuf = new MessageBuffer(MessageBuffer.BufferType.DATA, "bob", "hi");
            Assert.False(lBuf.ReadFile(lMissing));
            Assert.Equal("hi", lBuf.ContentsValue);
        }

        [Fact]
        public void ChatUserListFindsRemovesAndDeletesInvalidItems()
        {
            TcpClient lClientA = new TcpClient();
            TcpClient lClientB = new TcpClient();
            ChatUserList lList = new ChatUserList();
            lList.AddItem(new ChatUserItem("aaa", lClientA, false));
            lList.AddItem(new ChatUserItem("bbb", lClientB, true));
            // Only bbb is built valid, so after DeleteInvalidItems it alone should remain, now at
            // index 0.
            lList.AddItem(new ChatUserItem("ccc", new TcpClient(), false));

            // FindIdTag and FindClient return an index or -1, while GetIdTag and GetClient return
            // the item or null.
            Assert.Equal(1, lList.FindIdTag("bbb"));
            Assert.Equal("bbb", lList.GetIdTag("bbb").IdTagValue);
            Assert.Equal(-1, lList.FindIdTag("zzz"));
            Assert.Null(lList.GetIdTag("zzz"));
            // Clients match by reference: a fresh, equally unconnected TcpClient finds nothing.
            Assert.Equal(1, lList.FindClient(lClientB));
            Assert.Same(lClientA, lList.GetClient(lClientA).ClientValue);
            Assert.Equal(-1, lList.FindClient(new TcpClient()));
            Assert.Null(lList.GetClient(new TcpClient()));

            // With three items the valid indexes are 0 to 2, so -1 and 3 both give false and
            // remove nothing, as the count after pruning confirms.
            Assert.False(lList.RemoveAt(-1));
            Assert.False(lList.RemoveAt(3));

            lList.DeleteInvalidItems();
            Assert.Equal(1, lList.GetCount());
            Assert.Equal("bbb", lList[0].IdTagValue);
        }

        [Fact]
        public void ShortStringShortensOnlyLongStrings()
        {
            // With a limit of 14, the 29-character input keeps its first 11 characters and gains
            // three dots, 14 characters in all.
            Assert.Equal("This is a r...", GeneralRoutines.ShortString("This is a really long string.", 14));
            // A string already within the limit comes back unchanged.
            Assert.Equal("short", GeneralRoutines.ShortString("short", 14));
        }
    }
}
