/*
 * Builds two mails, serializes them with MailItemInfo.GetBytes and reads the bytes back with
 * BinaryReader in the writer's order, field by field. Any change to the order or to the types that
 * GetBytes writes makes a read fail or misalign here. The first mail has two attachments with the
 * same name but different paths. The second has empty strings and no attachments, which covers a
 * zero count. The last assertion proves that nothing follows the final mail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Teldera.OutlookAccessor;
using Xunit;

public class MailItemInfoTests
{
    [Fact]
    public void GetBytesWritesEveryMailAndAttachmentInOrder()
    {
        // A UTC value comes back unchanged through ToBinary and FromBinary, whatever the machine's
        // time zone.
        var received = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        var emails = new List<MailItemInfo>
        {
            new MailItemInfo
            {
                // The dictionary keys are the saved paths, so two attachments both named x.pdf
                // stay as two entries.
                Filename = "/tmp/a/first.msg", Subject = "First", SenderEmailAddress = "me@example.com",
                ReceivedTime = received, RecipientEmailAddresses = "a@example.com; B@example.com",
                Attachments = new Dictionary<string, string> { { "/tmp/b/x.pdf", "x.pdf" }, { "/tmp/c/x.pdf", "x.pdf" } }
            },
            new MailItemInfo
            {
                Filename = "/tmp/d/second.msg", Subject = "", SenderEmailAddress = "Sender Name",
                ReceivedTime = received.AddDays(1), RecipientEmailAddresses = "",
                Attachments = new Dictionary<string, string>()
            }
        };

        // Each ReadString expects the length prefix that BinaryWriter wrote, so a field read out
        // of order fails here instead of passing by chance.
        using (var reader = new BinaryReader(new MemoryStream(MailItemInfo.GetBytes(emails))))
        {
            Assert.Equal(2, reader.ReadInt32());

            Assert.Equal("/tmp/a/first.msg", reader.ReadString());
            Assert.Equal("First", reader.ReadString());
            Assert.Equal("me@example.com", reader.ReadString());
            Assert.Equal(received, DateTime.FromBinary(reader.ReadInt64()));
            Assert.Equal("a@example.com; B@example.com", reader.ReadString());
            Assert.Equal(2, reader.ReadInt32());
            Assert.Equal("/tmp/b/x.pdf", reader.ReadString());
            Assert.Equal("x.pdf", reader.ReadString());
            Assert.Equal("/tmp/c/x.pdf", reader.ReadString());
            Assert.Equal("x.pdf", reader.ReadString());

            Assert.Equal("/tmp/d/second.msg", reader.ReadString());
            Assert.Equal("", reader.ReadString());
            Assert.Equal("Sender Name", reader.ReadString());
            Assert.Equal(received.AddDays(1), DateTime.FromBinary(reader.ReadInt64()));
            Assert.Equal("", reader.ReadString());
            Assert.Equal(0, reader.ReadInt32());

            // Position equal to Length means the stream holds no bytes after the second mail.
            Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);
        }
    }
}
