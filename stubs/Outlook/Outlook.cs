// Stand-in for Outlook's interop assembly. Outlook is a host program and is not rebuilt here: this
// Outlook holds no mail, so nothing is selected, and its default folders are named after their
// enum members. It has only the types and members that Program.cs calls; collections are 1-based.
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlSaveAsType
    {
        olMSGUnicode = 9
    }

    public enum OlDefaultFolders
    {
        olFolderDeletedItems = 3,
        olFolderOutbox = 4,
        olFolderSentMail = 5,
        olFolderInbox = 6
    }

    public interface Application
    {
        NameSpace Session { get; }
        Explorer ActiveExplorer();
        NameSpace GetNamespace(string Type);
    }

    public class ApplicationClass : Application
    {
        private readonly NameSpace session = new NameSpace();
        private readonly Explorer explorer;

        public ApplicationClass()
        {
            explorer = new Explorer(session.GetDefaultFolder(OlDefaultFolders.olFolderInbox));
        }

        public NameSpace Session
        {
            get { return session; }
        }

        public Explorer ActiveExplorer()
        {
            return explorer;
        }

        public NameSpace GetNamespace(string Type)
        {
            // The Type argument is ignored in this stub, and the one session is returned.
            return session;
        }
    }

    public class NameSpace
    {
        /// <summary>
        /// Logon does nothing in this stub, whereas Outlook's NameSpace.Logon logs on to a profile.
        /// </summary>
        public void Logon(object Profile, object Password, object ShowDialog, object NewSession)
        {
        }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            // Each call gives a new folder whose path is the enum member's name, such as
            // "olFolderInbox", where Outlook gives a real folder path.
            return new MAPIFolder(FolderType.ToString());
        }
    }

    public class Explorer
    {
        internal Explorer(MAPIFolder currentFolder)
        {
            CurrentFolder = currentFolder;
            Selection = new Selection();
        }

        public Selection Selection { get; private set; }

        public MAPIFolder CurrentFolder { get; set; }
    }

    public class MAPIFolder
    {
        internal MAPIFolder(string fullFolderPath)
        {
            FullFolderPath = fullFolderPath;
        }

        public string FullFolderPath { get; private set; }
    }

    public class Selection
    {
        /// <summary>
        /// Nothing adds to this list, so Count is always 0 and the indexer always throws.
        /// </summary>
        private readonly List<object> items = new List<object>();

        public int Count
        {
            get { return items.Count; }
        }

        public object this[int index]
        {
            get { return items[index - 1]; }
        }
    }

    public interface MailItem
    {
        string Subject { get; }
        System.DateTime ReceivedTime { get; }
        Attachments Attachments { get; }
    }

    public interface Attachments
    {
        int Count { get; }
        Attachment this[int index] { get; }
    }

    public interface Attachment
    {
        string FileName { get; }
        void SaveAsFile(string Path);
    }
}
