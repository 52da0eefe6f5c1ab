/*
 * Checks AddressBook and EmailHelper's address handling against an address book holding a
 * duplicate, an invalid line and a blank line, plus two mailing-list files. xUnit builds a new
 * instance for each test, so this constructor rewrites the files and every test starts from the
 * same data.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace TalkMail.Tests
{
    public class AddressBookTests : TalkMailTest
    {
        public AddressBookTests(SmtpServer server) : base(server)
        {
            File.WriteAllText(Settings2.AddressBookFilePath, "zed@example.com\nAmy@example.com\nnot an address\n\nzed@example.com");
            File.WriteAllText(Path.Combine(Settings2.MailingListFolder, "work.txt"), "kim@example.com\nzed@example.com\n");
            File.WriteAllText(Path.Combine(Settings2.MailingListFolder, "family.txt"), "mum@example.com\n");
        }

        [Fact]
        public void AddressList_OffersNoneSendToAllTheListsAndTheSortedBook()
        {
            // Lists come first, sorted by name. The book's valid addresses follow, deduplicated
            // and sorted ignoring case, so "Amy" precedes "zed" and the invalid and blank lines
            // are dropped.
            Assert.Equal(new[] { "<None>", "Send to all", "[family]", "[work]", "Amy@example.com", "zed@example.com" },
                new AddressBook().AddressList);
        }

        [Fact]
        public void SendTalkMail_AddsNewAddressesToTheBookOnce()
        {
            // Sending twice proves that each new address is appended only once. "ZED" matches the
            // known "zed" ignoring case, and neither the list nor "Send to all" counts as an
            // address.
            for (int i = 0; i < 2; i++)
            {
                EmailClient ec = NewVoiceMail(MakeVoiceFile());
                ec.ToEmail = "ZED@example.com;[work]";
                ec.Cc = "new@example.com, Send to all";
                ec.Bcc = "";
                Assert.True(ec.SendTalkMail());
            }

            // The book did not end with a line break, so one is inserted before the first appended
            // address.
            Assert.Equal("zed@example.com\nAmy@example.com\nnot an address\n\nzed@example.com" + Environment.NewLine + "new@example.com" + Environment.NewLine,
                File.ReadAllText(Settings2.AddressBookFilePath));
        }

        [Fact]
        public void AddressBookChanged_IsRaisedAfterTheListIsRefilled()
        {
            AddressBook book = new AddressBook();
            ManualResetEvent changed = new ManualResetEvent(false);
            book.AddressBookChanged += e => changed.Set();

            File.AppendAllText(Settings2.AddressBookFilePath, "\nbob@example.com\n");

            // The event comes on a watcher thread, so the test waits up to ten seconds for it.
            Assert.True(changed.WaitOne(10000));
            Assert.Contains("bob@example.com", book.AddressList);
        }

        [Fact]
        public void GetEmailAddressArrayWithMailingLists_ExpandsListsAndSendToAll()
        {
            // Lists are expanded, invalid entries and unknown lists dropped, duplicates removed
            // and the result sorted.
            Assert.Equal(new[] { "kim@example.com", "me@example.com", "zed@example.com" },
                EmailHelper.GetEmailAddressArrayWithMailingLists("zed@example.com;[work],me@example.com;bad;[nolist];me@example.com"));
            Assert.Equal(new[] { "Amy@example.com", "kim@example.com", "mum@example.com", "zed@example.com" },
                EmailHelper.GetEmailAddressArrayWithMailingLists("Send to all"));
        }

        [Fact]
        public void IsValidEmail_ChecksEachAddressButNotListsOrSendToAll()
        {
            Assert.True(EmailHelper.IsValidEmail("a@example.com;[work],b@example.com"));
            Assert.True(EmailHelper.IsValidEmail("x;Send to all"));
            Assert.False(EmailHelper.IsValidEmail("a@example.com;b@example"));
        }
    }
}
