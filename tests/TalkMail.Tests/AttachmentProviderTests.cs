/*
 * Tests AttachmentProvider's limits and list order, making real files in the TalkMail documents
 * folder where a size must be read.
 */
using System.IO;
using Xunit;

namespace TalkMail.Tests
{
    public class AttachmentProviderTests : TalkMailTest
    {
        public AttachmentProviderTests(SmtpServer server) : base(server)
        {
        }

        private static string MakeFile(string name, long length)
        {
            string path = Path.Combine(Settings2.MyDocumentsTalkMailFolder, name);
            using (FileStream fs = File.Create(path))
            {
                // SetLength gives the file its size without writing any data, which is enough for
                // the size check.
                fs.SetLength(length);
            }
            return path;
        }

        [Fact]
        public void AttachmentProvider_RefusesAFourthFileADuplicateAndAFileTooLarge()
        {
            AttachmentProvider provider = new AttachmentProvider();
            string error;
            foreach (string name in new[] { "a.txt", "b.txt", "c.txt" })
            {
                Assert.True(provider.CanAddMoreAttachment(out error));
                provider.Add(MakeFile(name, 10));
            }

            Assert.False(provider.CanAddMoreAttachment(out error));
            Assert.Equal("You cannot attach more than 3 files.", error);
            Assert.True(provider.AttachmentExist(Path.Combine(Settings2.MyDocumentsTalkMailFolder, "b.txt")));
            // A file that exists on disk but was never added is not reported as attached.
            Assert.False(provider.AttachmentExist(MakeFile("d.txt", 10)));

            // Exactly 5 MB is accepted, and one byte more is refused.
            Assert.True(provider.AttachmentSizeOk(MakeFile("five.bin", 5 * 1024 * 1024), out error));
            Assert.False(provider.AttachmentSizeOk(MakeFile("large.bin", 5 * 1024 * 1024 + 1), out error));
            Assert.Equal("Attachment file size cannot exceed 5 Mb. Please choose another file.", error);
        }

        [Fact]
        public void Remove_MovesTheLastFileUp()
        {
            AttachmentProvider provider = new AttachmentProvider();
            // These paths are never created, because Add, Remove and the index lookup only work on
            // the list.
            provider.Add("a.txt");
            provider.Add("b.txt");
            provider.Add("c.txt");

            provider.Remove("b.txt");

            // Removing the middle entry shifts "c.txt" from index 2 to index 1.
            Assert.Equal(1, provider.GetAttachmentIndex("c.txt"));
            Assert.Equal(2, provider.CurrentAttachmentCount);
        }
    }
}
