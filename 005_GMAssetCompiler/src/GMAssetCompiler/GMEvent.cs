using System;
using System.Collections.Generic;
using System.Xml;
using SolbeTec.Resources;

namespace GMAssetCompiler
{
    /// <summary>Action kinds of an event (7 is a code action).</summary>
    public enum eAction
    {
        Normal = 0, Begin = 1, End = 2, Else = 3, Exit = 4, Repeat = 5, Variable = 6, Code = 7,
    }

    /// <summary>One action of an event; a code action holds its source as the first argument.</summary>
    public sealed class GMAction
    {
        /// <summary>Library id of the "execute code" action.</summary>
        public const int CodeActionId = 603;

        public int ActionId { get; set; }
        public eAction Kind { get; set; }
        public string Code { get; set; }
        public List<string> Args { get; private set; }

        public GMAction()
        {
            Args = new List<string>();
            Kind = eAction.Code;
            ActionId = CodeActionId;
        }

        public GMAction(int actionId, string code) : this()
        {
            ActionId = actionId;
            Kind = (actionId == CodeActionId) ? eAction.Code : eAction.Normal;
            Code = code;
            if (code != null)
                Args.Add(code);
        }
    }

    /// <summary>
    /// An object or timeline event: its type and number, the object a collision event names and
    /// its actions. Code events hold one code action whose text is loaded from the event's file.
    /// </summary>
    public sealed class GMEvent
    {
        /// <summary>The object a collision event names, null for other events.</summary>
        public IdReference EventCollisionIdRef { get; set; }

        public IdReference ObjectIdRef { get; set; }

        /// <summary>An event of a project 003 loaded; its code comes from the event's file.</summary>
        public GMEvent(GMAssets _a, string _filename, SolbeTec.Resources.GMEvent _event) : this()
        {
            SourceFileName = _filename;
            EventType = _event.eventType;
            EventNum = _event.eventNum;
            if (_event.collisionObjectId != null)
                EventCollisionIdRef = GMAssets.RefOf(_event.collisionObjectId);
            Actions.Add(new GMAction(GMAction.CodeActionId, null));
        }

        public int EventType { get; set; }
        public int EventNum { get; set; }
        public Guid EventCollisionId { get; set; }
        public Guid ObjectId { get; set; }
        public int CompiledIndex { get; set; }
        public string SourceFileName { get; set; }
        public List<GMAction> Actions { get; private set; }

        public GMEvent()
        {
            Actions = new List<GMAction>();
            CompiledIndex = -1;
        }

        /// <summary>An event of the XML project form: "action" nodes, code in the first "string" argument.</summary>
        public GMEvent(GMAssets _a, XmlNode _node) : this()
        {
            if (_node.Attributes["eventtype"] != null)
                EventType = Convert.ToInt32(_node.Attributes["eventtype"].Value);
            if (_node.Attributes["enumb"] != null)
                EventNum = Convert.ToInt32(_node.Attributes["enumb"].Value);
            foreach (XmlNode action in _node.SelectNodes("action"))
            {
                XmlNode id = action.SelectSingleNode("id");
                XmlNode code = action.SelectSingleNode("arguments/argument/string");
                Actions.Add(new GMAction(id != null ? Convert.ToInt32(id.InnerText) : GMAction.CodeActionId, code != null ? code.InnerText : null));
            }
        }

        /// <summary>An event of the binary project form: not supported.</summary>
        public GMEvent(GMAssets _a, System.IO.Stream _stream) : this()
        {
            throw new NotSupportedException("Events of the binary project format are not supported.");
        }

        /// <summary>An event of the JSON project form; its code comes from a file read later.</summary>
        public GMEvent(GMAssets _a, string _filename, Dictionary<string, object> _event) : this()
        {
            SourceFileName = _filename;
            foreach (KeyValuePair<string, object> kvp in _event)
            {
                switch (kvp.Key)
                {
                    case "eventtype":
                    case "eventType":
                        EventType = Convert.ToInt32(kvp.Value);
                        break;
                    case "enumb":
                    case "eventNum":
                        EventNum = Convert.ToInt32(kvp.Value);
                        break;
                    case "collisionObjectId":
                        if (kvp.Value is string s && Guid.TryParse(s, out Guid g))
                            EventCollisionId = g;
                        break;
                }
            }
            Actions.Add(new GMAction(GMAction.CodeActionId, null));
        }
    }
}
