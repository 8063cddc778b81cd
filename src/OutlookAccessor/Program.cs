/*
 * Gathers e-mail messages and writes a serialized description of them to a local named pipe. The
 * messages come either from the items selected in the active Outlook explorer or from the .msg
 * files named on the command line. Main chooses the source, and ConvertOutlookEmailSelection or
 * ConvertMessageFile turn each message into a MailItemInfo. They save the message and its
 * attachments to fresh temp folders and read the sender, recipients and subject through
 * Redemption, and WriteToPipe then sends the MailItemInfo.GetBytes result. COM objects are
 * released in finally blocks, mostly through ReleaseComObject, and errors are logged instead of
 * escaping Main.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Teldera.Utility;
using Microsoft.Office.Interop.Outlook;
using Redemption;

namespace Teldera.OutlookAccessor
{
    static class Program
    {
        /// <summary>
        /// Process name looked up by GetOutlookProcessId to decide whether an Outlook instance is
        /// already running.
        /// </summary>
        private const string OUTLOOK_PROCESS_NAME = "outlook";
        private const string EMAIL_FILE_EXTENSION = ".msg";
        /// <summary>
        /// Local named pipe that WriteToPipe opens with OPEN_EXISTING; this process only writes to
        /// it, so another process must have created it first.
        /// </summary>
        private const string TELDERA_OUTLOOK_PIPE = @"\\.\pipe\TelderaOutlookAccessor";
        /// <summary>
        /// Name of the embedded manifest resource holding the log4net configuration read in Main.
        /// </summary>
        private const string LOG_CONFIG_FILE = "Teldera.OutlookAccessor.log4netConfig.xml";
        /// <summary>
        /// Substitute name used when a filename is empty after invalid characters are removed, or
        /// when an attachment has no filename.
        /// </summary>
        private const string NO_NAME = "noname";
        /// <summary>
        /// Joins the sorted recipient addresses in GetRecipientEmailAddresses.
        /// </summary>
        private const string RECIPIENT_ADDRESS_SEPARATOR = "; ";
        // The max filename length that will be returned for mail items from Get Selection
        private const int MAX_FILENAME_LENGTH = 100;

        /// <summary>
        /// Assigned at the start of Main; until then Log's call fails and its exception is
        /// swallowed.
        /// </summary>
        private static log4net.ILog log;
        
        /// <summary>
        /// Releases the runtime callable wrapper and sets the caller's variable to null, so a later
        /// call on the same variable, as in the finally blocks below, does nothing. Null input is
        /// ignored.
        /// </summary>
        public static void ReleaseComObject<T>(ref T comObject) where T : class
        {
            if (comObject != null)
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(comObject);
                comObject = null;
            }
        }

        /// <summary>
        /// Returns the ID of the first process named "outlook", or 0 when none runs; GetApplication
        /// treats any non-zero result as Outlook already running.
        /// </summary>
        public static int GetOutlookProcessId()
        {
            Process[] processes = Process.GetProcessesByName(OUTLOOK_PROCESS_NAME);
            return processes.Length > 0
                ? processes[0].Id
                : 0;
        }

        /// <summary>
        /// Builds a path made of a new, empty, randomly named temp folder plus a cleaned filename
        /// capped at MAX_FILENAME_LENGTH characters. Because every call creates its own folder, two
        /// attachments with the same name never overwrite each other.
        /// </summary>
        public static string GetTempFilePath(string filename)
        {
            filename = GetValidFilename(filename ?? string.Empty);
            if (filename.Length == 0)
            {
                filename = NO_NAME;
            }

            // Truncation keeps the extension: a 130-character name ending in ".msg" becomes its
            // first 96 characters plus ".msg", 100 in all.
            if (filename.Length > MAX_FILENAME_LENGTH)
            {
                var extension = Path.GetExtension(filename);

                // If extension exceeds the max filename length, cut off the extension too!
                if (extension.Length > MAX_FILENAME_LENGTH)
                {
                    // In this case the base part gets length 0, so the result is just the first
                    // 100 characters of the extension.
                    extension = extension.Substring(0, MAX_FILENAME_LENGTH);
                }

                filename = filename.Substring(0, MAX_FILENAME_LENGTH - extension.Length) + extension;
            }

            return Path.Combine(GetTempFolder(), filename);
        }

        /// <summary>
        /// Creates a folder under the user's temp path with a name from Path.GetRandomFileName and
        /// returns its path; the folder is not deleted here.
        /// </summary>
        public static string GetTempFolder()
        {
            string tempDirPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(tempDirPath);

            return tempDirPath;
        }

        /// <summary>
        /// Removes every character that Path.GetInvalidFileNameChars reports, so "Re: a/b" becomes
        /// "Re ab". The result may be empty, which GetTempFilePath maps to NO_NAME.
        /// </summary>
        private static string GetValidFilename(string filename)
        {
            foreach(var invalid in Path.GetInvalidFileNameChars())
            {
                filename = filename.Replace(invalid.ToString(), string.Empty);
            }
            return filename;
        }

        /// <summary>
        /// Opens the existing pipe for writing and sends all bytes in a single WriteFile call. If
        /// the pipe cannot be opened, nothing is written and nothing is logged.
        /// </summary>
        private static void WriteToPipe(ICollection<byte> pipeData)
        {
            IntPtr hFile = NativeFunctions.CreateFile(TELDERA_OUTLOOK_PIPE, 
                                                      NativeFunctions.GENERIC_WRITE, 
                                                      0, 
                                                      IntPtr.Zero, 
                                                      NativeFunctions.OPEN_EXISTING, 
                                                      0, 
                                                      IntPtr.Zero);
            if (hFile.ToInt32() != NativeFunctions.INVALID_HANDLE_VALUE)
            {
                // The collection is copied into an array and then into an unmanaged buffer that
                // WriteFile reads from; the finally block frees that buffer.
                byte[] dataBytes = new byte[pipeData.Count];
                int i = 0;
                foreach (byte b in pipeData)
                {
                    dataBytes[i++] = b;
                }

                IntPtr bytesPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(dataBytes.Length);
                try
                {
                    System.Runtime.InteropServices.Marshal.Copy(dataBytes, 0, bytesPtr, dataBytes.Length);

                    // If WriteFile leaves this value unchanged, it cannot equal the data length,
                    // so the check below logs the write as incomplete.
                    int bytesWritten = Int32.MinValue;
                    NativeFunctions.WriteFile(hFile, bytesPtr, dataBytes.Length, ref bytesWritten, IntPtr.Zero);

                    if(bytesWritten != dataBytes.Length)
                    {
                        Log(String.Format("Incomplete write: {0} written out of {1} total",
                                          bytesWritten,
                                          dataBytes.Length));
                    }
                    
                    NativeFunctions.CloseHandle(hFile);
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(bytesPtr);
                }
            }
        }
        
        /// <summary>
        /// Writes at error level and swallows any exception, including the one raised while log is
        /// still null, so logging can never break the caller.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                log.Error(message);
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Returns the entry's SMTP address, falling back to its Address property when that is
        /// empty or throws, and never returns null. The method releases the entry it is given, so
        /// callers must not use it afterwards. An exception from Address still propagates after the
        /// release.
        /// </summary>
        private static string GetAddress(Redemption.AddressEntry addressEntry)
        {
            string address = string.Empty;

            if (addressEntry != null)
            {
                try
                {
                    // Check the SMTPAddress first
                    // Redemption does not support Outlook's new x.500 "/" addresses,
                    // so we check the SMTP address first to get around those...
                    try
                    {
                        address = addressEntry.SMTPAddress;
                    }
                    catch { }

                    // If there's no SMTP address try alternate routes
                    if (String.IsNullOrEmpty(address))
                    {
                        address = addressEntry.Address;
                    }
                }
                finally
                {
                    ReleaseComObject(ref addressEntry);
                }
            }

            // Convert any 'null' values to empty strings for safety and to save the DB from nulls
            if (address == null)
            {
                address = string.Empty;
            }

            return address;
        }

        /// <summary>
        /// Reads every recipient (these COM collections are 1-based) and uses the recipient's Name
        /// when no address is found. It then sorts case-insensitively and joins the non-empty
        /// values with "; ", so "b", "" and "A" give "A; b". An error while reading recipients is
        /// logged and yields an empty string, because the result is only built after all recipients
        /// are read. The collection passed in is released.
        /// </summary>
        private static string GetRecipientEmailAddresses(SafeRecipients recipients)
        {
            var addresses = string.Empty;

            try
            {
                var recipientAddresses = new List<string>(recipients.Count);
                for (int i = 1; i <= recipients.Count; i++)
                {
                    SafeRecipient recipient = null;
                    try
                    {
                        recipient = recipients[i];

                        // GetAddress for each recipient
                        var recipientAddress = GetAddress(recipient.AddressEntry);
                        
                        // If there's no address then try set the name
                        if (string.IsNullOrEmpty(recipientAddress))
                        {
                            recipientAddress = recipient.Name;
                        }
                        
                        recipientAddresses.Add(recipientAddress);
                    }
                    finally
                    {
                        ReleaseComObject(ref recipient);
                    }
                }

                // Sort the email addresses with a case insensitive comparer
                recipientAddresses.Sort(CaseInsensitiveStringComparer.Instance);

                // Get the recipient email addresses alphabetically sorted with a '; ' as filler
                for (int i = 0; i < recipientAddresses.Count; i++)
                {
                    // If there's no address skip it...
                    if (recipientAddresses[i].Length > 0)
                    {
                        // If not on the first iteration then insert a separator
                        if (addresses.Length > 0)
                        {
                            addresses += RECIPIENT_ADDRESS_SEPARATOR;
                        }

                        addresses += recipientAddresses[i];
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log("Error getting the mail recipients\n" + ex);
            }
            finally
            {
                ReleaseComObject(ref recipients);
            }
            return addresses;
        }

        /// <summary>
        /// Creates an ApplicationClass and logs on to its MAPI session without showing a dialog. A
        /// new session is requested only when no Outlook process was found, so a running instance
        /// keeps its session. Logon failures propagate; the session is released, but the
        /// application is returned for the caller to release.
        /// </summary>
        private static Microsoft.Office.Interop.Outlook.Application GetApplication()
        {
            // If Outlook is already running then we should be using the open instance of Outlook
            bool connectToActive = GetOutlookProcessId() != 0;

            // Creates a new instance (or connects to active one) of the Outlook application
            var app = new Microsoft.Office.Interop.Outlook.ApplicationClass();

            // Log on the to the MAPI session. If this fails then we can't do anything.
            var session = app.Session;
            session.Logon(System.Reflection.Missing.Value, System.Reflection.Missing.Value, false, !connectToActive);
            ReleaseComObject(ref session);
            return app;
        }

        /// <summary>
        /// Reads the attachment's FileName, returning an empty string instead of null or an
        /// exception; the overload below does the same for Redemption attachments.
        /// </summary>
        private static string GetFilename(Microsoft.Office.Interop.Outlook.Attachment attachment)
        {
            var filename = string.Empty;
            try
            {
                filename = attachment.FileName;
            }
            catch (System.Exception) { }
            return filename ?? string.Empty;
        }

        private static string GetFilename(Redemption.Attachment attachment)
        {
            var filename = string.Empty;
            try
            {
                filename = attachment.FileName;
            }
            catch (System.Exception) { }
            return filename ?? string.Empty;
        }

        /// <summary>
        /// A null subject becomes an empty string so it can be concatenated into a filename and
        /// stored.
        /// </summary>
        private static string GetSubject(Microsoft.Office.Interop.Outlook.MailItem mailItem)
        {
            var subject = mailItem.Subject;
            return subject ?? string.Empty;
        }

        /// <summary>
        /// Handles each item in the active explorer's selection that is a MailItem. It saves the
        /// item as a Unicode .msg file named after its subject, reads its metadata through a
        /// SafeMailItem wrapper and saves each attachment to its own temp folder. Items of other
        /// types are released and skipped. Exceptions propagate after the selection, explorer and
        /// application are released.
        /// </summary>
        private static IList<MailItemInfo> ConvertOutlookEmailSelection()
        {
            IList<MailItemInfo> emails = new List<MailItemInfo>();
            Microsoft.Office.Interop.Outlook.Application app = null;
            Microsoft.Office.Interop.Outlook.Explorer explorer = null;
            Microsoft.Office.Interop.Outlook.Selection selection = null;
            try
            {
                app = GetApplication();
                explorer = app.ActiveExplorer();
                selection = explorer.Selection;

                for (int i = 1; i <= selection.Count; i++)
                {                    
                    var selectedItem = selection[i];
                    var mailItem = selectedItem as MailItem;
                    if (mailItem != null)
                    {
                        // The Redemption wrapper over the Outlook item supplies SaveAs, Sender,
                        // SenderName and Recipients below.
                        SafeMailItem safeMailItem = RedemptionLoader.new_SafeMailItem();
                        safeMailItem.Item = mailItem;

                        // A subject of "Report" yields a path of the form
                        // <temp>\<random>\Report.msg.
                        var msgFilePath = GetTempFilePath(GetValidFilename(GetSubject(mailItem) + EMAIL_FILE_EXTENSION));
                        safeMailItem.SaveAs(msgFilePath,
                                              Microsoft.Office.Interop.Outlook.OlSaveAsType.olMSGUnicode);

                        var emailInfo = new MailItemInfo()
                        {
                            Filename = msgFilePath,
                            Subject = GetSubject(mailItem),
                            SenderEmailAddress = GetAddress(safeMailItem.Sender),
                            ReceivedTime = mailItem.ReceivedTime,
                            RecipientEmailAddresses = GetRecipientEmailAddresses(safeMailItem.Recipients),
                            Attachments = new Dictionary<string, string>()
                        };

                        // Set the sender name in the event that the email address cannot be retrieved!
                        if (String.IsNullOrEmpty(emailInfo.SenderEmailAddress))
                        {
                            // Falls back to the display name when neither SMTPAddress nor Address
                            // gave a value.
                            emailInfo.SenderEmailAddress = safeMailItem.SenderName ?? string.Empty;
                        }

                        //save the attachments...
                        Microsoft.Office.Interop.Outlook.Attachments attachments = mailItem.Attachments;
                        try
                        {
                            for (int j = 1; j <= attachments.Count; j++)
                            {
                                Microsoft.Office.Interop.Outlook.Attachment attachment = attachments[j];
                                try
                                {
                                    // Empty or unreadable names become "noname", which is used
                                    // both for the saved file and as the recorded name.
                                    var attachmentName = String.IsNullOrEmpty(GetFilename(attachment)) ? NO_NAME : GetFilename(attachment);
                                    var attachmentPath = GetTempFilePath(attachmentName);
                                    attachment.SaveAsFile(attachmentPath);
                                    // Keys are temp paths, each in its own folder, so attachments
                                    // with equal names are all kept.
                                    emailInfo.Attachments[attachmentPath] = attachmentName; // <filesystem filename, Outlook filename>
                                }
                                finally
                                {
                                    // UNSAFE - DO NOT USE IN VSTO IMPLEMENTATIONS!!!
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(attachment);
                                }
                            }
                        }
                        finally
                        {
                            // UNSAFE - DO NOT USE IN VSTO IMPLEMENTATIONS!!!
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(attachments);
                        }

                        // The mail item and its wrapper are released only after the MailItemInfo
                        // has been fully built from them.
                        emails.Add(emailInfo);
                        ReleaseComObject(ref mailItem);
                        ReleaseComObject(ref safeMailItem);
                    }
                    else
                    {
                        ReleaseComObject(ref selectedItem);
                    }
                }
            }
            finally
            {
                ReleaseComObject(ref selection);
                ReleaseComObject(ref explorer);
                ReleaseComObject(ref app);
            }
            return emails;
        }

        /// <summary>
        /// Loads a .msg file through MAPIUtils and builds a MailItemInfo whose Filename is the
        /// given path itself; only the attachments are copied out to temp folders. An exception
        /// propagates after the Redemption objects are released, and Main then stops converting the
        /// remaining paths.
        /// </summary>
        private static MailItemInfo ConvertMessageFile(string path)
        {
            MAPIUtils mapi = null;
            MessageItem message = null;
            Redemption.Attachments attachments = null;
            MailItemInfo email = null;
            try
            {
                mapi = RedemptionLoader.new_MAPIUtils();
                message = mapi.GetItemFromMsgFile(path, false);
                attachments = message.Attachments;

                email = new MailItemInfo()
                {
                    Filename = path,
                    Subject = message.Subject ?? string.Empty,
                    SenderEmailAddress = GetAddress(message.Sender),
                    ReceivedTime = message.ReceivedTime,
                    RecipientEmailAddresses = GetRecipientEmailAddresses(message.Recipients),
                    Attachments = new Dictionary<string, string>()
                };

                // Set the sender name in the event that the email address cannot be retrieved!
                if (String.IsNullOrEmpty(email.SenderEmailAddress))
                {
                    email.SenderEmailAddress = message.SenderName ?? string.Empty;
                }

                //save the attachments...
                for (int i = 1; i <= attachments.Count; i++)
                {
                    Redemption.Attachment attachment = attachments[i];
                    try
                    {
                        var attachmentName = String.IsNullOrEmpty(GetFilename(attachment)) ? NO_NAME : GetFilename(attachment);
                        var attachmentPath = GetTempFilePath(attachmentName);
                        attachment.SaveAsFile(attachmentPath);
                        email.Attachments[attachmentPath] = attachmentName; // <filesystem filename, Outlook filename>
                    }
                    finally
                    {
                        // UNSAFE - DO NOT USE IN VSTO IMPLEMENTATIONS!!!
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(attachment);
                    }
                }
            }
            finally
            {
                ReleaseComObject(ref attachments);
                ReleaseComObject(ref message);
                ReleaseComObject(ref mapi);
            }
            return email;
        }

        /// <summary>
        /// Switches the active explorer to the first default folder whose full path differs from
        /// the current one, then immediately back to the original folder. Every exception is
        /// swallowed, so this step cannot stop the pipe write in Main.
        /// </summary>
        private static void ResetFolderSelection()
        {
            Microsoft.Office.Interop.Outlook.Application app = null;
            Microsoft.Office.Interop.Outlook.Explorer explorer = null;
            Microsoft.Office.Interop.Outlook.NameSpace ns = null;
            try
            {
                app = GetApplication();
                explorer = app.ActiveExplorer();
                ns = app.GetNamespace("MAPI");

                if (explorer != null)
                {
                    Microsoft.Office.Interop.Outlook.MAPIFolder originalFolder = explorer.CurrentFolder;

                    // Walks the OlDefaultFolders values in declaration order; a throw for any
                    // folder ends the whole attempt through the catch below.
                    foreach (Microsoft.Office.Interop.Outlook.OlDefaultFolders df in
                        Enum.GetValues(typeof(Microsoft.Office.Interop.Outlook.OlDefaultFolders)))
                    {
                        Microsoft.Office.Interop.Outlook.MAPIFolder newFolder = ns.GetDefaultFolder(df);
                        if (newFolder.FullFolderPath != originalFolder.FullFolderPath)
                        {
                            // Change the selected folder - run through the default folders until a different folder can be selected
                            explorer.CurrentFolder = newFolder;
                            explorer.CurrentFolder = originalFolder;

                            ReleaseComObject(ref newFolder);
                            break;
                        }
                        ReleaseComObject(ref newFolder);
                    }
                    ReleaseComObject(ref originalFolder);
                }
            }
            catch { }
            finally
            {
                ReleaseComObject(ref explorer);
                ReleaseComObject(ref ns);
                ReleaseComObject(ref app);
            }
        }

        /// <summary>
        /// With no arguments, converts the Outlook selection; otherwise treats each argument as a
        /// .msg file path. Conversion errors are logged, and the pipe still receives what was
        /// collected: an empty list if the selection failed, or the files converted before the
        /// first failure. ResetFolderSelection runs in both modes but is skipped after a conversion
        /// error.
        /// </summary>
        private static void Main(string[] args)
        {
            try
            {
                // Configures log4net from the embedded resource; anything logged before log is
                // assigned on the next line is lost.
                log4net.Config.XmlConfigurator.Configure(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(LOG_CONFIG_FILE));
                log = log4net.LogManager.GetLogger(typeof(Program));

                // Get the email selection, format, and save it into the pipe
                IList<MailItemInfo> emails = new List<MailItemInfo>();
                try
                {
                    if (args.Length == 0)
                    {
                        emails = ConvertOutlookEmailSelection();
                    }
                    else
                    {
                        foreach (var path in args)
                        {
                            emails.Add(ConvertMessageFile(path));
                        }
                    }
                    ResetFolderSelection();
                }
                catch (System.Exception ex)
                {
                    Log("failed to get email selection" + Environment.NewLine + ex);
                }

                // Runs even after a logged conversion error, so a reader on the pipe still
                // receives a result.
                WriteToPipe(MailItemInfo.GetBytes(emails));
            }
            catch (System.Exception ex)
            {
                Log("failed to fetch emails" + Environment.NewLine + ex);
            }
        }
    }
}
