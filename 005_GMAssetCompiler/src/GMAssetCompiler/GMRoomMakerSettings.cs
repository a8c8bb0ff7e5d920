/*
 * Stores one set of room settings: width and height, show flags, delete-underlying flags, a page
 * number, x and y offsets and an isSet flag. One constructor reads them from an XML node's child
 * elements, the other from a parsed JSON dictionary. Both walk the entries in order, set the
 * matching property, and write unknown names to Program.Out instead of throwing. No defaults are
 * assigned, so any entry left out keeps false or 0.
 */
using System;
using System.Collections.Generic;
using Ionic.Zlib;
using SolbeTec.Resources;
using Newtonsoft.Json;
using System.Xml;
using SolbeTec;

namespace GMAssetCompiler
{
    public sealed class GMRoomMakerSettings : GMResource
    {
        private bool isSet;
        private int width;
        private int height;
        private bool showGrid;
        private bool showObjects;
        private bool showTiles;
        private bool showBackgrounds;
        private bool showForegrounds;
        private bool showViews;
        private bool deleteUnderlyingObj;
        private bool deleteUnderlyingTiles;
        private int page;
        private int xOffset;
        private int yOffset;

        public bool IsSet
        {
            get { return this.isSet; }
            set { this.isSet = value; }
        }

        public int Width
        {
            get { return this.width; }
            set { this.width = value; }
        }

        public int Height
        {
            get { return this.height; }
            set { this.height = value; }
        }

        public bool ShowGrid
        {
            get { return this.showGrid; }
            set { this.showGrid = value; }
        }

        public bool ShowObjects
        {
            get { return this.showObjects; }
            set { this.showObjects = value; }
        }

        public bool ShowTiles
        {
            get { return this.showTiles; }
            set { this.showTiles = value; }
        }

        public bool ShowBackgrounds
        {
            get { return this.showBackgrounds; }
            set { this.showBackgrounds = value; }
        }

        public bool ShowForegrounds
        {
            get { return this.showForegrounds; }
            set { this.showForegrounds = value; }
        }

        public bool ShowViews
        {
            get { return this.showViews; }
            set { this.showViews = value; }
        }

        public bool DeleteUnderlyingObj
        {
            get { return this.deleteUnderlyingObj; }
            set { this.deleteUnderlyingObj = value; }
        }

        public bool DeleteUnderlingTiles
        {
            get { return this.deleteUnderlyingTiles; }
            set { this.deleteUnderlyingTiles = value; }
        }

        public int Page
        {
            get { return this.page; }
            set { this.page = value; }
        }

        public int XOffset
        {
            get { return this.xOffset; }
            set { this.xOffset = value; }
        }

        public int YOffset
        {
            get { return this.yOffset; }
            set { this.yOffset = value; }
        }

        /// <summary>
        /// Element names match case-sensitively. XML uses "w" and "h" for size where JSON uses
        /// "width" and "height", and this form has no id element, so GUID is never set here.
        /// Integers go through Convert.ToInt32 on the text, which throws FormatException for text
        /// such as "12.5".
        /// </summary>
        public GMRoomMakerSettings(GMAssets _a, System.Xml.XmlNode _n)
        {
            foreach (XmlNode node in _n.ChildNodes)
            {
                switch (node.Name)
                {
                    case "w":
                        Width = Convert.ToInt32(node.InnerText);
                        break;
                    case "h":
                        Height = Convert.ToInt32(node.InnerText);
                        break;
                    case "showGrid":
                        // Booleans in the XML form go through GMAssets.ParseBool, not
                        // Convert.ToBoolean, so the accepted text forms are whatever that helper
                        // accepts.
                        ShowGrid = GMAssets.ParseBool(node.InnerText);
                        break;
                    case "showObjects":
                        ShowObjects = GMAssets.ParseBool(node.InnerText);
                        break;
                    case "showTiles":
                        ShowTiles = GMAssets.ParseBool(node.InnerText);
                        break;
                    case "showBackgrounds":
                        ShowBackgrounds = GMAssets.ParseBool(node.InnerText);
                        break;
                    case "showForegrounds":
                        ShowForegrounds = GMAssets.ParseBool(node.InnerText);
                        break;
                    case "showViews":
                        ShowViews = GMAssets.ParseBool(node.InnerText);
                        break;
                    case "deleteUnderlyingObj":
                        DeleteUnderlyingObj = GMAssets.ParseBool(node.InnerText);
                        break;
                    case "deleteUnderlyingTiles":
                        DeleteUnderlingTiles = GMAssets.ParseBool(node.InnerText);
                        break;
                    case "page":
                        Page = Convert.ToInt32(node.InnerText);
                        break;
                    case "xoffset":
                        XOffset = Convert.ToInt32(node.InnerText);
                        break;
                    case "yoffset":
                        YOffset = Convert.ToInt32(node.InnerText);
                        break;
                    // Matched as "isSet" here but as "isset" in the JSON constructor. Each form
                    // accepts only its own spelling.
                    case "isSet":
                        IsSet = GMAssets.ParseBool(node.InnerText);
                        break;
                    default:
                        // Unknown elements are reported and skipped, so a settings block with
                        // extra elements still loads.
                        Program.Out.WriteLine("GMRoomMakerSettings - Unable to parse node - {0} - text - {1}", node.Name, node.InnerText);
                        break;
                }
            }
        }

        /// <summary>
        /// Values arrive as already-parsed JSON objects. Convert.ToBoolean accepts a bool, "True"
        /// or "False" text, or a number, and any nonzero number gives true. Convert.ToInt32 rounds
        /// a fractional number to the nearest even integer, so 3.5 becomes 4 and 2.5 becomes 2.
        /// </summary>
        public GMRoomMakerSettings(GMAssets _a, Dictionary<string, object> _settings)
        {
            foreach (KeyValuePair<string, object> item in _settings)
            {
                switch (item.Key)
                {
                    case "width":
                        Width = Convert.ToInt32(item.Value);
                        break;
                    case "height":
                        Height = Convert.ToInt32(item.Value);
                        break;
                    case "showGrid":
                        ShowGrid = Convert.ToBoolean(item.Value);
                        break;
                    case "showObjects":
                        ShowObjects = Convert.ToBoolean(item.Value);
                        break;
                    case "showTiles":
                        ShowTiles = Convert.ToBoolean(item.Value);
                        break;
                    case "showBackgrounds":
                        ShowBackgrounds = Convert.ToBoolean(item.Value);
                        break;
                    case "showForegrounds":
                        ShowForegrounds = Convert.ToBoolean(item.Value);
                        break;
                    case "showViews":
                        ShowViews = Convert.ToBoolean(item.Value);
                        break;
                    case "deleteUnderlyingObj":
                        DeleteUnderlyingObj = Convert.ToBoolean(item.Value);
                        break;
                    case "deleteUnderlyingTiles":
                        DeleteUnderlingTiles = Convert.ToBoolean(item.Value);
                        break;
                    case "page":
                        Page = Convert.ToInt32(item.Value);
                        break;
                    case "xoffset":
                        XOffset = Convert.ToInt32(item.Value);
                        break;
                    case "yoffset":
                        YOffset = Convert.ToInt32(item.Value);
                        break;
                    case "id":
                        // Sets the resource GUID. Text that is not in GUID format makes the Guid
                        // constructor throw FormatException.
                        GUID = new Guid(Convert.ToString(item.Value));
                        break;
                    case "isset":
                        IsSet = Convert.ToBoolean(item.Value);
                        break;
                    // modelName, mvc and maximised are known keys with nothing to store. They are
                    // listed so they are skipped without the log message below.
                    case "modelName":
                        break;
                    case "mvc":
                        break;
                    case "maximised":
                        break;
                    default:
                        // Any other key, including "isSet" with a capital S, is logged and
                        // ignored, leaving its property unchanged.
                        Program.Out.WriteLine("GMRoomMakerSettings - Unable to parse json - {0} - text - {1}", item.Key, item.Value);
                        break;
                }
            }
        }
    }
}
