/*
 * Tests how VoiceMailItem chooses, names and renames voice files. Each test inherits TalkMailTest,
 * so it starts with empty folders and settings aimed at the shared local SMTP server.
 */
using System.IO;
using Xunit;

namespace TalkMail.Tests
{
    public class VoiceMailItemTests : TalkMailTest
    {
        public VoiceMailItemTests(SmtpServer server) : base(server)
        {
        }

        [Fact]
        public void NewVoiceMailItem_NamesANewFileInTheVoiceFolder()
        {
            VoiceMailItem first = new VoiceMailItem();
            // With the first item's file on disk, the second item finds that name taken, so its
            // file being absent shows it picked a fresh name.
            File.WriteAllBytes(first.FilePath, new byte[40]);
            VoiceMailItem second = new VoiceMailItem();

            Assert.Equal(Settings2.VoiceFileDirLong, Path.GetDirectoryName(second.FilePath));
            Assert.Equal(second.FilePath, second.FilePathConstant);
            Assert.EndsWith(".mp3", second.FileName);
            Assert.False(File.Exists(second.FilePath));
            Assert.Equal(SentStatus.Blank, second.IsSent);
            Assert.Equal("00:00", second.DurationString);
            // 65 seconds splits into 1 minute and 5 seconds, each padded to two digits.
            Assert.Equal("01:05", VoiceMailItem.GetDurationString(65));
        }

        [Fact]
        public void RenameFile_KeepsTheExtensionAndTakesTheSentRecordAlong()
        {
            VoiceMailItem item = new VoiceMailItem();
            File.WriteAllBytes(item.FilePath, new byte[40]);
            // Sending through the local server leaves a .txt record named after the voice file,
            // which the rename must move too.
            Assert.True(NewVoiceMail(item.FilePathConstant).SendTalkMail());
            string oldRecord = Path.Combine(Settings2.SentVoiceFileDirLong, Path.GetFileNameWithoutExtension(item.FileName) + ".txt");

            Assert.Equal("Greeting.mp3", item.RenameFile("Greeting", item.FileName));

            Assert.Equal(Path.Combine(Settings2.VoiceFileDirLong, "Greeting.mp3"), item.FilePathConstant);
            Assert.Equal("Greeting.mp3", item.FileName);
            Assert.True(File.Exists(item.FilePathConstant));
            Assert.True(File.Exists(Path.Combine(Settings2.SentVoiceFileDirLong, "Greeting.txt")));
            Assert.False(File.Exists(oldRecord));
        }

        [Fact]
        public void RenameFile_KeepsTheOldNameWhenTheNewOneIsEmptyInvalidOrTaken()
        {
            VoiceMailItem item = new VoiceMailItem();
            File.WriteAllBytes(item.FilePath, new byte[40]);
            string oldName = item.FileName;
            File.WriteAllBytes(Path.Combine(Settings2.VoiceFileDirLong, "Taken.mp3"), new byte[40]);

            // The refused names are one already on disk, one of only whitespace and one with a
            // path separator; each returns the old name.
            Assert.Equal(oldName, item.RenameFile("Taken.mp3", oldName));
            Assert.Equal(oldName, item.RenameFile(" ", oldName));
            Assert.Equal(oldName, item.RenameFile("a/b", oldName));
            Assert.True(File.Exists(Path.Combine(Settings2.VoiceFileDirLong, oldName)));
            Assert.Equal(oldName, item.FileName);
        }
    }
}
