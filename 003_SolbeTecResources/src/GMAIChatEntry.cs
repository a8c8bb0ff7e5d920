/*
 * One prompt-and-response pair of a chat, with the assistant name, level, timestamp text and a
 * user flag on the response, all serialised as data members. dateTime parses the stored timestamp
 * with the invariant culture, which matches the invariant "G" format that GMAIChat.AddChatEntry
 * writes.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMAIChatEntry
    {
        /// <summary>
        /// None means unflagged; IsFlagged is true for every other value.
        /// </summary>
        public enum eResponseFlag
        {
            None = 0,
            Inaccurate = 1,
            Unhelpful = 2,
            Offensive = 3,
        }
                        
        #region Indexed by the Chat Entry Index:
        [DataMember]
        public string timestamp 
        { 
            get { return mTimestamp; } 
            set { mTimestamp = value; } 
        }

        public DateTime dateTime
        {
            get
            {
                // Unparseable or null text leaves parsed at DateTime.MinValue, which is then
                // returned.
                DateTime.TryParse(this.timestamp, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed);
                return parsed;
            }
        }

        [DataMember]
        public string assistant 
        { 
            get { return mAssistant; } 
            set { mAssistant = value; } 
        }

        [DataMember]
        public int aiLevel
        { 
            get { return mAILevel; }
            set { mAILevel = value;}
        }

        [DataMember]
        public string query 
        { 
            get { return mQuery; }
            set { mQuery = value; }
        }

        /// <summary>
        /// Null until a reply is stored; AddChatEntry creates entries with it unset.
        /// </summary>
        [DataMember]
        public string response 
        { 
            get { return mResponse; }
            set { mResponse = value; } 
        }

        [DataMember]
        public eResponseFlag responseFlag
        {
            get { return mResponseFlag; }
            set { mResponseFlag = value; }
        }

        public bool IsFlagged
        {
            get { return responseFlag != eResponseFlag.None; }
        }
        
        #endregion

        
        private string mTimestamp;
        private string mAssistant;
        private int mAILevel;
        private string mQuery;
        private string mResponse;
        private eResponseFlag mResponseFlag;
    }
        
}
