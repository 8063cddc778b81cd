// Stand-in for Redemption, which can't be had here. MAPIUtils reads a .msg file for real through
// the MsgReader package. SafeMailItem only ever wraps an item of the Outlook stand-in, which holds
// no mail, so reading it throws NotSupportedException. Only the members that Program.cs calls are
// here; collections are 1-based.
using System;
using System.Collections.Generic;
using System.IO;
using MsgReader.Outlook;

namespace Redemption
{
    public static class RedemptionLoader
    {
        public static MAPIUtils new_MAPIUtils()
        {
            return new MAPIUtils();
        }

        public static SafeMailItem new_SafeMailItem()
        {
            return new SafeMailItem();
        }
    }

    public class MAPIUtils
    {
        /// <summary>
        /// CreateNew is ignored. The file is always opened, read whole and closed before the item
        /// is returned, so the item does not stay tied to the file as a Redemption item does.
        /// </summary>
        public MessageItem GetItemFromMsgFile(string FileName, bool CreateNew)
        {
            using (var message = new Storage.Message(FileName))
            {
                return new MessageItem(message);
            }
        }
    }

    public class MessageItem
    {
        internal MessageItem(Storage.Message message)
        {
            Subject = message.Subject;
            ReceivedTime = message.ReceivedOn.HasValue ? message.ReceivedOn.Value.LocalDateTime : default(DateTime);
            if (message.Sender != null)
            {
                SenderName = message.Sender.DisplayName;
                Sender = new AddressEntry(message.Sender.Email);
            }

            var recipients = new List<SafeRecipient>();
            foreach (var recipient in message.Recipients)
            {
                recipients.Add(new SafeRecipient(recipient.DisplayName, new AddressEntry(recipient.Email)));
            }
            Recipients = new SafeRecipients(recipients);

            // MsgReader lists an attached message as a Storage.Message, any other attachment as a
            // Storage.Attachment; both are read into memory before the file is closed.
            var attachments = new List<Attachment>();
            foreach (var attached in message.Attachments)
            {
                var file = attached as Storage.Attachment;
                if (file != null)
                {
                    attachments.Add(new Attachment(file.FileName, file.Data));
                }
                else
                {
                    var attachedMessage = (Storage.Message)attached;
                    using (var stream = new MemoryStream())
                    {
                        attachedMessage.Save(stream);
                        attachments.Add(new Attachment(attachedMessage.FileName, stream.ToArray()));
                    }
                }
            }
            Attachments = new Attachments(attachments);
        }

        public string Subject { get; private set; }

        public DateTime ReceivedTime { get; private set; }

        public string SenderName { get; private set; }

        public AddressEntry Sender { get; private set; }

        public SafeRecipients Recipients { get; private set; }

        public Attachments Attachments { get; private set; }
    }

    public class AddressEntry
    {
        internal AddressEntry(string address)
        {
            // Both properties get the same MsgReader address here, while Redemption can give an
            // Address that is not the SMTPAddress, as for Exchange senders.
            SMTPAddress = address;
            Address = address;
        }

        public string SMTPAddress { get; private set; }

        public string Address { get; private set; }
    }

    public class SafeRecipient
    {
        internal SafeRecipient(string name, AddressEntry addressEntry)
        {
            Name = name;
            AddressEntry = addressEntry;
        }

        public string Name { get; private set; }

        public AddressEntry AddressEntry { get; private set; }
    }

    public class OneBasedCollection<T>
    {
        private readonly List<T> items;

        internal OneBasedCollection(List<T> items)
        {
            this.items = items;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public T this[int index]
        {
            get { return items[index - 1]; }
        }
    }

    public class SafeRecipients : OneBasedCollection<SafeRecipient>
    {
        internal SafeRecipients(List<SafeRecipient> recipients) : base(recipients)
        {
        }
    }

    public class Attachment
    {
        private readonly byte[] data;

        internal Attachment(string fileName, byte[] data)
        {
            FileName = fileName;
            this.data = data;
        }

        public string FileName { get; private set; }

        public void SaveAsFile(string Path)
        {
            File.WriteAllBytes(Path, data);
        }
    }

    public class Attachments : OneBasedCollection<Attachment>
    {
        internal Attachments(List<Attachment> attachments) : base(attachments)
        {
        }
    }

    public class SafeMailItem
    {
        /// <summary>
        /// Any object is accepted and never read, unlike Redemption, which reads the assigned
        /// Outlook item through it.
        /// </summary>
        public object Item { get; set; }

        public void SaveAs(string Path, object Type)
        {
            throw NoMail();
        }

        public AddressEntry Sender
        {
            get { throw NoMail(); }
        }

        public SafeRecipients Recipients
        {
            get { throw NoMail(); }
        }

        public string SenderName
        {
            get { throw NoMail(); }
        }

        private static NotSupportedException NoMail()
        {
            return new NotSupportedException("The Outlook stand-in holds no mail for SafeMailItem to read.");
        }
    }
}
