/*
 * Represents one AI chat stored as two files that share a base path: a .chat file with the indexed
 * metadata and a .content file with the entries, which is loaded lazily. CreateNew builds an
 * in-memory chat that has no path and is already marked Loaded; CreateFromFile reads the metadata
 * and keeps the path, leaving content Unloaded until LoadContentThenDo runs.
 * ConsiderMakingChatFilePath assigns a path once a display name exists. Save writes the metadata
 * and then the content, and skips the content unless it is Loaded, so an unread content file is
 * not overwritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using GMSCLibrary;
using System.Text.RegularExpressions;

namespace SolbeTec.Resources
{
    [DataContract, GMSCFileRoot]
    public class GMAIChat
    {                
        public const string ChatFileExtension = ".chat";
        public const string ContentFileExtension = ".content";

        /// <summary>
        /// Base path shared by both files; while it is empty both path properties return empty,
        /// which turns Save and EnsureFilesDeleted into no-ops.
        /// </summary>
        private string m_chatFilePathWithoutExtension = string.Empty;
        private GMAIChatContent mChatContent = new GMAIChatContent();

        public static GMAIChat CreateNew(DateTime dt)
        {                                            
            GMAIChat newChat = new GMAIChat();
            // Invariant "G" formatting keeps the stored text culture-independent, and
            // lastModifiedDT parses it back with the same invariant info.
            string date = dt.ToString("G", System.Globalization.DateTimeFormatInfo.InvariantInfo);
            newChat.displayName = "";
            newChat.remoteConversationId = "";
            newChat.creationTime = date;
            newChat.lastModified = date;

            // A new chat has no content file to read, so it starts as Loaded; otherwise
            // SaveContent would skip writing its entries.
            newChat.LoadState = eContentLoadState.Loaded;
            newChat.m_chatFilePathWithoutExtension = "";
            return newChat;            
        }        
        
        public static GMAIChat CreateFromFile(string _file)
        {
            if (!_file.EndsWith(ChatFileExtension))
            {
                throw new Exception("AI Chat file must end with .chat extension.");
            }

            YYPSerialiser.SerialiserSettings settings = new YYPSerialiser.SerialiserSettings(true, false);
            var chat = YYPSerialiser.Service.LoadAIChatFile(_file, false, settings);
            // Strips the extension to get the shared base, e.g. "folder/abc.chat" becomes
            // "folder/abc", from which "folder/abc.content" is derived.
            chat.m_chatFilePathWithoutExtension = _file.Substring(0, _file.Length - ChatFileExtension.Length);

            return chat;
        }

        public string ChatFilePath
        {
            get
            {
                if (string.IsNullOrEmpty(m_chatFilePathWithoutExtension))
                {
                    return string.Empty;
                }
                return m_chatFilePathWithoutExtension + ChatFileExtension;
            }
        }

        public string ChatContentFilePath
        {
            get
            {
                if (string.IsNullOrEmpty(m_chatFilePathWithoutExtension))
                {
                    return string.Empty;
                }
                return m_chatFilePathWithoutExtension + ContentFileExtension;
            }
        }

        /// <summary>
        /// Appends to the in-memory content and updates lastModified; for a chat loaded from file,
        /// call LoadContentThenDo first, because a later load replaces this list and the new entry
        /// would be lost.
        /// </summary>
        public GMAIChatEntry AddChatEntry(string prompt, DateTime dt, string assistantName, bool smartAssistant)
        {
            GMAIChatEntry newEntry = new GMAIChatEntry();
            string date = dt.ToString("G", System.Globalization.DateTimeFormatInfo.InvariantInfo);
            newEntry.query = prompt;
            // The response stays null until a reply is stored on the returned entry.
            newEntry.response = null;
            newEntry.timestamp = date;
            newEntry.assistant = assistantName;
            newEntry.aiLevel = smartAssistant ? 1 : 0;
            this.lastModified = date;

            mChatContent.chatEntries.Add(newEntry);
            return newEntry;
        }
        
        /// <summary>
        /// Returns the live list, so later AddChatEntry calls and content loads show through it.
        /// </summary>
        public IEnumerable<GMAIChatEntry> GetChatEntries()
        {
            return mChatContent.chatEntries;
        }

        #region Indexed by the Chat Index:
        [DataMember]
        public string displayName
        {
            get { return mDisplayName; }
            set { mDisplayName = value; }
        }

        [DataMember]
        public string remoteConversationId
        {
            get { return mRemoteConversationId; }
            set { mRemoteConversationId = value; }
        }

        [DataMember]
        public string creationTime
        {
            get { return mCreationTime; }
            set { mCreationTime = value; }
        }

        [DataMember]
        public string lastModified
        {
            get { return mLastModified; }
            set { mLastModified = value; }
        }

        public DateTime lastModifiedDT
        {
            get
            {
                // If parsing fails, for example on a null lastModified, the out value is
                // DateTime.MinValue and that is what is returned.
                DateTime.TryParse(this.lastModified, System.Globalization.DateTimeFormatInfo.InvariantInfo, System.Globalization.DateTimeStyles.None, out DateTime lastModified);
                return lastModified;
            }
        }
        #endregion

        /// <summary>
        /// Unloaded means the content file has not been read, or an existing one failed to read;
        /// only Loaded content is ever written by SaveContent.
        /// </summary>
        private enum eContentLoadState
        {
            Unloaded = 0,
            Loading = 1,
            Loaded = 2,
        }

        private eContentLoadState LoadState { get; set; } = eContentLoadState.Unloaded;

        public bool NeedsLoad
        {
            get { return LoadState == eContentLoadState.Unloaded; }
        }

        /// <summary>
        /// Runs synchronously. If an existing .content file cannot be read, the chat is left
        /// Unloaded, so Save does not write the entries in memory over that file.
        /// </summary>
        public void LoadContentThenDo(Action _onComplete)
        {
            // Marks the read as in progress so the catch block below can move it back to Unloaded.
            LoadState = eContentLoadState.Loading;
            string chatContentPath = ChatContentFilePath;
            if (!string.IsNullOrEmpty(chatContentPath))
            {
                try
                {
                    var content = GMAIChatContent.CreateFromFile(chatContentPath);
                    // A null result keeps the current in-memory entries.
                    if (content != null)
                    {                       
                        mChatContent = content;
                    }
                }
                catch (Exception ex)
                {
                    MessageIO.ShowDebugInfo(string.Format("Exception loading aichat content file:'{0}' :{1}", chatContentPath, ex.Message));
                    // When the file does not exist, the state still becomes Loaded, so the
                    // in-memory entries will be written as a fresh content file.
                    if (FileIO.CheckFileExists(chatContentPath))
                    {
                        LoadState = eContentLoadState.Unloaded;
                    }
                }
            }
            // Only an in-progress load is promoted; an Unloaded state set by the catch stays as it
            // is.
            if (LoadState == eContentLoadState.Loading)
            {
                LoadState = eContentLoadState.Loaded;
            }

            // The callback runs even after a failed load, so callers can check NeedsLoad to tell
            // whether it succeeded.
            if (_onComplete != null)
            {
                _onComplete.Invoke();
            }
        }

        /// <summary>
        /// Deletes whichever of the two files exist; a chat with no path deletes nothing.
        /// </summary>
        public void EnsureFilesDeleted()
        {
            string chatFile = ChatFilePath;
            string chatContentFile = ChatContentFilePath;  

            if (!string.IsNullOrEmpty(chatFile) && FileIO.CheckFileExists(chatFile))
            {
                FileIO.DeleteFile(chatFile);
            }

            if (!string.IsNullOrEmpty(chatContentFile) && FileIO.CheckFileExists(chatContentFile))
            {
                FileIO.DeleteFile(chatContentFile);
            }            
        }

        /// <summary>
        /// Errors are only reported as debug info and never thrown, and SaveContent still runs
        /// after a failed metadata write.
        /// </summary>
        public void Save()
        {
            string chatFilePath = ChatFilePath;
            if (string.IsNullOrEmpty(chatFilePath))
            {
                return;
            }

            // write chat struct to chat path                            
            try
            {
                FileIO.CreateFolder(FileIO.FolderName(chatFilePath));
                // Serialises this chat's data members, the four indexed strings; the entries go to
                // the separate content file.
                var saveBytes = SerialisationCompiledCode.Code.ToJsonUtf8FileImage(this);
                FileIO.WriteDataFile(chatFilePath, saveBytes);
            }
            catch (Exception ex)
            {
                MessageIO.ShowDebugInfo(string.Format("Exception saving AI chat file:'{0}' :{1}", chatFilePath, ex.Message));
            }

            SaveContent();
        }

        private void SaveContent()
        {
            // Don't write it if it's not been loaded.
            if (LoadState != eContentLoadState.Loaded)
            {
                return;
            }
            
            string chatContentPath = ChatContentFilePath;
            if (string.IsNullOrEmpty(chatContentPath))
            {
                return;
            }

            // write chat content
            try
            {                
                FileIO.CreateFolder(FileIO.FolderName(chatContentPath));
                var saveBytes = SerialisationCompiledCode.Code.ToJsonUtf8FileImage(mChatContent);
                FileIO.WriteDataFile(chatContentPath, saveBytes);
            }
            catch (Exception ex)
            {
                MessageIO.ShowDebugInfo(string.Format("Exception saving AI chat content file:'{0}' :{1}", chatContentPath, ex.Message));
            }
        }
                        
        public void ConsiderMakingChatFilePath(string currentUserChatFolder)
        {
            // Once a path is set it is kept, so a later change to displayName does not move the
            // chat to a new file.
            if (!string.IsNullOrEmpty(m_chatFilePathWithoutExtension)) // always use the file it originated from - otherwise a rename would orphan us.
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(displayName))
            {
                return;
            }
                    
            string baseFileName = GenerateFileName(displayName, "title");
            // Dash turns every non-digit of the creation time into '-', e.g. "1/2 3:4" becomes
            // "1-2-3-4", giving a base name such as "1-2-3-4--my-chat".
            string dated = Dash(this.creationTime) + "--" + baseFileName;            
            string newPathWithoutExtension = FileIO.PathCombine(currentUserChatFolder, dated);
            m_chatFilePathWithoutExtension = newPathWithoutExtension;
        }

        private static string Dash(string str)
        {
            return Regex.Replace(str, @"\D", "-");
        }

        // This is so we don't have to pull in the GMSanitise convertToAssetName etc.
        public static string GenerateFileName(string description, string defaultName)
        {
            if (string.IsNullOrWhiteSpace(description))
            {
                return defaultName;
            }

            // Tabs and newlines are removed rather than treated as separators, so words on either
            // side of them are joined together.
            string[] words = Regex.Replace(description, @"[^\p{L}\p{N} ]", "")
                          .Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            string truncated = string.Join("-", words.Take(8));
            truncated = truncated.ToLowerInvariant();
            truncated = truncated.Trim('-');
            if (!String.IsNullOrEmpty(truncated))
            {
                return truncated;
            }
            return defaultName;
        }

        private string mDisplayName;
        private string mRemoteConversationId;
        private string mCreationTime;
        private string mLastModified;
    }
}
