/*
 * Deserialiser context handed to GMSCJsonReader. It carries the file id, the path and an optional
 * InwardLinker for the file being parsed, and the debugger shows its path.
 */
using System.Diagnostics;
using GMSCLibrary;
using GMSCJsonLibrary;
using GMSCLibrary.Common.FileIO;

namespace SolbeTec.Resources.YYPSerialiser.NoteTaking
{
    [DebuggerDisplay("{DebugBrowserSummary,nq}")]
    public class YYFile : GMSCDeserialiserBase
    {
        public readonly InwardLinker? InwardLinker;

        public readonly SerialiserFileId FileId;
        public readonly string FilePath;

        public YYFile(
            InwardLinker inwardLinker, 
            SerialiserFileId fileId,
            string filePath)
        {
            this.FileId = fileId;
            this.FilePath = filePath;
            InwardLinker = inwardLinker;
        }

        /// <summary>
        /// This parameterless form has no linker and uses SerialiserFileId.Null. FilePath stays
        /// null, so the debugger summary ends with an empty path.
        /// </summary>
        public YYFile()
        {
            InwardLinker = null;
            FileId = SerialiserFileId.Null;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
        string DebugBrowserSummary => "ResourceBase full file path = "+FilePath;
    }
}
