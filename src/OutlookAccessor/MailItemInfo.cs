using System;
using System.Collections.Generic;
using System.IO;

namespace Teldera.OutlookAccessor
{
    /// <summary>
    /// What Program found of one mail, and the bytes that the listener of the pipe decodes.
    /// </summary>
    class MailItemInfo
    {
        public string Filename { get; set; }
        public string Subject { get; set; }
        public string SenderEmailAddress { get; set; }
        public DateTime ReceivedTime { get; set; }
        public string RecipientEmailAddresses { get; set; }
        // <saved path, original attachment name>
        public Dictionary<string, string> Attachments { get; set; }

        /// <summary>
        /// The number of mails, then each mail's fields in declaration order, with ReceivedTime as
        /// DateTime.ToBinary() and the attachments as their count followed by each path and name.
        /// Strings are written as BinaryWriter writes them.
        /// </summary>
        public static byte[] GetBytes(IList<MailItemInfo> emails)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream))
                {
                    writer.Write(emails.Count);
                    foreach (var email in emails)
                    {
                        writer.Write(email.Filename);
                        writer.Write(email.Subject);
                        writer.Write(email.SenderEmailAddress);
                        writer.Write(email.ReceivedTime.ToBinary());
                        writer.Write(email.RecipientEmailAddresses);
                        writer.Write(email.Attachments.Count);
                        foreach (var attachment in email.Attachments)
                        {
                            writer.Write(attachment.Key);
                            writer.Write(attachment.Value);
                        }
                    }
                }
                return stream.ToArray();
            }
        }
    }
}
