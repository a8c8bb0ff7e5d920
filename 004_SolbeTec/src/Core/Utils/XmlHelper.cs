/*
 * Reads optional int and Guid attributes from an XML node, falling back to a default or Guid.Empty
 * when the attribute is absent.
 */
using System.Xml;
using System;

namespace SolbeTec.Core.Utils
{
    public static class XmlHelper
    {
        public static int ParseIntAttribute(XmlNode _node, string _attr, int _defaultValue)
        {
            int result = _defaultValue;
            if (_node.Attributes[_attr] != null)
            {
                // TryParse writes 0 to result on failure, so an attribute that is present but not
                // a number yields 0 rather than _defaultValue.
                Int32.TryParse(_node.Attributes[_attr].Value, out result);
            }
            return result;        
        }

        public static Guid ParseGuidAttribute(XmlNode _node, string _attr)
        {
            Guid result = Guid.Empty;
            if (_node.Attributes[_attr] != null)
            {
                Guid.TryParse(_node.Attributes[_attr].Value, out result);
            }
            return result;
        }
    }
}
