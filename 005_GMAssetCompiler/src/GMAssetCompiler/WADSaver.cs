using System;
using System.Collections.Generic;
using System.IO;
using App.Json;
using CurveHandles;
using Bindings;
using FileTransfer;
using Nintendo3DSAndUapTargets;

namespace GMAssetCompiler
{
    /// <summary>Writes one item of a list chunk, after aligning the stream to alignment.</summary>
    internal delegate void ListItemWriter<T>(T item, Stream output, IFF target, long alignment);

    /// <summary>
    /// The data file a back end writes: the shared passes of Program.cs compile every code entry,
    /// and this half lays the result out as IFF chunks. The code chunks are written by a back end
    /// that keeps bytecode (IFFSaver); one that does not (CppWadBuilder) writes them empty.
    /// </summary>
    internal partial class WADSaver<TCode> where TCode : ICodeHost, new()
    {
        static WADSaver()
        {
            WaveTable = new SortedList<string, Wave>();
            CompiledCodes = new List<TCode>();
            ScriptInfos = new Dictionary<string, FunctionMetadata>();
            GlobalScriptCodes = new List<TCode>();
            AtGameEndCodes = new List<TCode>();
            InstanceNames = new List<string>();
        }

        public virtual void WriteCodeEntries(IList<TCode> codes, Stream stream, IFF iff)
        {
            stream.WriteInt32(0);
        }

        public virtual void WriteVariablePatches(IList<TCode> codes, Stream stream, IFF iff)
        {
            stream.WriteInt32(0);
        }

        public virtual void WriteFunctionPatches(IList<TCode> codes, Stream stream, IFF iff)
        {
            stream.WriteInt32(0);
        }

        public virtual void WriteSubFunctions(IList<TCode> codes, Stream stream, IFF iff)
        {
            stream.WriteInt32(0);
        }

        public virtual void WriteCodeNames(IList<TCode> codes, Stream stream, IFF iff)
        {
            stream.WriteInt32(0);
        }

        public virtual void WriteLocalVariables(IList<TCode> codes, Stream stream, IFF iff)
        {
            stream.WriteInt32(0);
        }

        public virtual void WriteVmIndices(IList<TCode> codes, Stream stream, IFF iff)
        {
            stream.WriteInt32(0);
        }

        public virtual void WriteStrings(IList<string> strings, Stream stream, IFF iff)
        {
            stream.WriteInt32(0);
        }


        /// <summary>The strings the code refers to, in index order.</summary>
        protected virtual IList<string> CodeStrings()
        {
            return new List<string>();
        }

        /// <summary>
        /// A list chunk body: the count, a table of item offsets, then each item (aligned to 4)
        /// with its offset patched into the table.
        /// </summary>
        protected void WriteListChunk<T>(IList<T> items, Stream stream, IFF iff, ListItemWriter<T> writer)
        {
            stream.WriteInt32(items.Count);
            long table = stream.Position;
            for (int i = 0; i < items.Count; i++)
                stream.WriteInt32(0);
            for (int i = 0; i < items.Count; i++)
            {
                stream.AlignStream(4);
                long position = stream.Position;
                stream.Seek(table + i * 4, SeekOrigin.Begin);
                stream.WriteInt32((int)position);
                stream.Seek(position, SeekOrigin.Begin);
                writer(items[i], stream, iff, 4);
            }
        }

        /// <summary>True when the compile reported no error.</summary>
        protected bool CompiledWithoutErrors()
        {
            return Program.ExitCode == 0;
        }

        /// <summary>
        /// Writes the data file: GEN8 (name, config, target, counts), SCPT (script names and
        /// code indexes), GLOB (global script code), then the code chunks and the strings.
        /// </summary>
        protected void WriteDataFile(GMAssets assets, Stream stream, List<FileTransferItem> files, Dictionary<string, uint> attributes)
        {
            IFF iff = new IFF();
            iff.AddChunk<GMAssets>("GEN8", WriteGeneral, assets, IFFChunkType.Linear);
            iff.AddChunk<GMAssets>("SCPT", WriteScripts, assets, IFFChunkType.Linear);
            iff.AddChunk<List<TCode>>("GLOB", WriteGlobalScripts, GlobalScriptCodes, IFFChunkType.Linear);
            iff.AddChunk<List<TCode>>("CODE", WriteCodeEntries, CompiledCodes, IFFChunkType.Linear);
            iff.AddChunk<List<TCode>>("VARI", WriteVariablePatches, CompiledCodes, IFFChunkType.Linear);
            iff.AddChunk<List<TCode>>("FUNC", WriteFunctionPatches, CompiledCodes, IFFChunkType.Linear);
            iff.AddChunk<List<TCode>>("SFUN", WriteSubFunctions, CompiledCodes, IFFChunkType.Linear);
            iff.AddChunk<List<TCode>>("CNAM", WriteCodeNames, CompiledCodes, IFFChunkType.Linear);
            iff.AddChunk<List<TCode>>("LOCL", WriteLocalVariables, CompiledCodes, IFFChunkType.Linear);
            iff.AddChunk<List<TCode>>("VMIX", WriteVmIndices, CompiledCodes, IFFChunkType.Linear);
            iff.AddChunk<IList<string>>("STRG", WriteStringTable, CodeStrings(), IFFChunkType.Trailing);
            iff.WriteChunks(stream, Program.Verbose ? Program.Out : null);
        }

        /// <summary>
        /// The data file written to memory (for a back end that places it beside its program):
        /// assetOffsets gets the position of each chunk by its name.
        /// </summary>
        protected void SaveOutToMemoryStream(GMAssets assets, MemoryStream stream, List<FileTransferItem> files, Dictionary<string, uint> assetOffsets)
        {
            WriteDataFile(assets, stream, files, new Dictionary<string, uint>());
            stream.Position = 8;
            while (stream.Position + 8 <= stream.Length)
            {
                long start = stream.Position;
                byte[] name = new byte[4];
                stream.Read(name, 0, 4);
                int size = stream.ReadInt32();
                assetOffsets[System.Text.Encoding.ASCII.GetString(name)] = (uint)start;
                stream.Position = start + 8 + size;
            }
            stream.Position = stream.Length;
        }

        /// <summary>Writes the sounds the compile collected (WaveTable) into the output folder.</summary>
        protected void SaveWavs(GMAssets assets, List<FileTransferItem> files)
        {
            foreach (KeyValuePair<string, Wave> wave in WaveTable)
            {
                if (wave.Value == null || wave.Value.Data == null)
                    continue;
                string path = Path.Combine(Program.OutputDir, wave.Key);
                Program.EnsurePathToFile(path);
                File.WriteAllBytes(path, wave.Value.Data);
                files.Add(new FileTransferItem(path));
            }
        }

        private void WriteStringTable(IList<string> strings, Stream stream, IFF iff)
        {
            WriteStrings(strings, stream, iff);
            // Each string referred to through the IFF (names) is written once here and its
            // references patched to point at its text.
            foreach (App.Tree.StringEntry entry in iff.Strings)
            {
                stream.AlignStream(4);
                long site = stream.Position;
                if (iff.references.TryGetValue(entry, out List<App.CopyGroups.StreamReference> sites))
                {
                    foreach (App.CopyGroups.StreamReference reference in sites)
                    {
                        stream.Seek(reference.Site, SeekOrigin.Begin);
                        stream.WriteInt32((int)site + 4);
                    }
                    stream.Seek(site, SeekOrigin.Begin);
                }
                stream.WriteUtf8String(entry.String);
            }
        }

        private void WriteGeneral(GMAssets assets, Stream stream, IFF iff)
        {
            iff.WriteString(stream, Program.GameName);
            iff.WriteString(stream, Program.Config);
            iff.WriteString(stream, Program.MachineType != null ? Program.MachineType.Name : "");
            stream.WriteInt32(Program.Is64BitGame ? 1 : 0);
            stream.WriteInt32(assets.Scripts.Count);
            stream.WriteInt32(CompiledCodes.Count);
            stream.WriteInt64(assets.FunctionClassifications);
        }

        private void WriteScripts(GMAssets assets, Stream stream, IFF iff)
        {
            WriteListChunk(assets.Scripts, stream, iff, delegate (KeyValuePair<string, GMScript> script, Stream output, IFF target, long alignment)
            {
                target.WriteString(output, script.Key);
                output.WriteInt32(script.Value != null ? script.Value.CompiledIndex : -1);
            });
        }

        private void WriteGlobalScripts(List<TCode> codes, Stream stream, IFF iff)
        {
            stream.WriteInt32(codes.Count);
            foreach (TCode code in codes)
                stream.WriteInt32(code.Code.CodeIndex);
        }

        /// <summary>The debug file: per code entry its line table and local names.</summary>
        protected void WriteDebugFile(GMAssets assets, Stream stream)
        {
            IFF iff = new IFF();
            iff.AddChunk<List<TCode>>("DBGI", WriteDebugInfo, CompiledCodes, IFFChunkType.Linear);
            iff.AddChunk<List<TCode>>("LOCL", WriteLocalVariables, CompiledCodes, IFFChunkType.Linear);
            iff.AddChunk<IList<string>>("STRG", WriteStringTable, new List<string>(), IFFChunkType.Trailing);
            iff.WriteChunks(stream, null);
        }

        protected virtual void WriteDebugInfo(List<TCode> codes, Stream stream, IFF iff)
        {
            stream.WriteInt32(codes.Count);
        }

        /// <summary>Copies the project's included files to the output folder and lists them.</summary>
        protected void CopyIncludedFiles(GMAssets assets, List<FileTransferItem> files)
        {
            foreach (KeyValuePair<string, GMDataFile> dataFile in assets.DataFiles)
            {
                if (dataFile.Value == null || string.IsNullOrEmpty(dataFile.Value.OrigName) || !File.Exists(dataFile.Value.OrigName))
                    continue;
                string destination = Path.Combine(Program.OutputDir, Path.GetFileName(dataFile.Value.OrigName));
                File.Copy(dataFile.Value.OrigName, destination, true);
                files.Add(new FileTransferItem(destination));
            }
        }
    }
}
