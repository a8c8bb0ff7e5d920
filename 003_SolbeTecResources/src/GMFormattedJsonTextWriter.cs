using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Writes arrays indented, with objects nested more than two levels deep on one line, and adds
    /// a delimiter after the last item of an array or object.
    /// </summary>
    public class GMFormattedJsonTextWriter : JsonTextWriter
    {
        /// <summary>
        /// Saves the formatting in effect outside each open array or object so it can be restored
        /// when that container closes.
        /// </summary>
        private Stack<Formatting> formatStack = new Stack<Formatting>();
        /// <summary>
        /// Path reported right after each open array started, before any element was written.
        /// </summary>
        private Stack<string> arrayStartPathStack = new Stack<string>();
        /// <summary>
        /// Set on each object start and cleared by any property name.
        /// </summary>
        private bool emptyObject = true;

        public GMFormattedJsonTextWriter(TextWriter _textWriter)
            : base(_textWriter)
        {

        }

        public override void WriteStartArray()
        {
            base.WriteStartArray();
            formatStack.Push(Formatting);
            arrayStartPathStack.Push(Path);

            Formatting = Formatting.Indented;
        }

        public override void WriteStartObject()
        {
            base.WriteStartObject();
            formatStack.Push(Formatting);

            // Containers more than two levels deep are written on a single line.
            if ( Top > 2 )
                Formatting = Formatting.None;

            emptyObject = true;
        }

        public override void WriteEndArray()
        {
            // When the path differs from the one at the array's start, at least one element was
            // written, so a delimiter follows the last one; an empty array gets none.
            if (Path != arrayStartPathStack.Pop())
            {
                WriteValueDelimiter();
            }
            base.WriteEndArray();
            Formatting = formatStack.Pop();
        }

        public override void WriteEndObject()
        {
            // don't add trailing commas if no property was written in this object
            if (!emptyObject)
            {
                WriteValueDelimiter();
            }

            base.WriteEndObject();
            Formatting = formatStack.Pop();
        }

        /// <summary>
        /// Both property-name overloads mark the current object as non-empty.
        /// </summary>
        public override void WritePropertyName(string name)
        {
            base.WritePropertyName(name);
            emptyObject = false;
        }

        public override void WritePropertyName(string name, bool escape)
        {
            base.WritePropertyName(name, escape);
            emptyObject = false;
        }
    }
}
