/*
 * Holds the entry list of one chat as the serialised root of its .content file; GMAIChat loads it
 * through CreateFromFile and saves it whole. The list starts empty, so a new chat can take entries
 * without any load.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using GMSCLibrary;

namespace SolbeTec.Resources
{
    [DataContract, GMSCFileRoot]
    public class GMAIChatContent
    {                        
        public static GMAIChatContent CreateFromFile(string _file)
        {
            YYPSerialiser.SerialiserSettings settings = new YYPSerialiser.SerialiserSettings(true, false);
            // GMAIChat treats a null result as "keep the current content".
            var chatContent = YYPSerialiser.Service.LoadAIChatContentFile(_file, false, settings);
            return chatContent;
        }
                
        #region Indexed by the Chat Index:
        [DataMember]
        public List<GMAIChatEntry> chatEntries
        {
            get { return mChatEntries; }
            set { mChatEntries = value; }
        }        
        private List<GMAIChatEntry> mChatEntries = new List<GMAIChatEntry>();
        #endregion
    }
}
