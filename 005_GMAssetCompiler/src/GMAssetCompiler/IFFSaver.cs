/*
 * Writes compiled game assets either as a plain IFF data file or as a zip that holds the data file
 * together with debug data, options, a splash image and included files. For Mac, iOS and tvOS it
 * also drives a native project build around that zip. The overridden Write* methods emit the
 * bytecode sections in a fixed dependency order. WriteCodeEntries concatenates every code buffer,
 * builds CodeEntries and fixes each code's OutputBase. WriteVariablePatches and
 * WriteFunctionPatches use those bases to turn patch offsets into absolute stream positions and
 * link them into chains; WriteVariablePatches also fills each code's VariableSlots, which the
 * local-variable tables later read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ionic.Zip;
using GMAssetCompiler.Output;
using FileTransfer;
using Nintendo3DSAndUapTargets;

namespace GMAssetCompiler
{
	internal sealed class IFFSaver : WADSaver<GML2VM>
	{
		/// <summary>
		/// Created by BuildIosOutput before the data file is written; CompileIosProject uses it
		/// afterwards, so both must run in that order in the same SaveIffFile call.
		/// </summary>
		private LLVM_iOS iosBuilder;

		/// <summary>
		/// Created by BuildMacOutput and later used by CompileMacProject.
		/// </summary>
		private LLVM_Mac macBuilder;

		/// <summary>
		/// Created by BuildTvOsOutput and later used by CompileTvOsProject.
		/// </summary>
		private LLVM_tvOS tvOsBuilder;

		/// <summary>
		/// Filled by WriteCodeEntries with one entry per compiled code followed by its nested
		/// functions; WriteCodeNames and WriteVmIndices walk the same list so their records line up
		/// index for index.
		/// </summary>
		private List<IFFSaver.CodeEntry> codeEntries;

		/// <summary>
		/// Rewrites the zip's central directory in place after the archive is closed, so each entry
		/// carries Unix permission bits that the zip library did not write.
		/// </summary>
		private void ApplyZipFileAttributes(string zipPath, Dictionary<string, uint> attributes)
		{
			using (FileStream fileStream = new FileStream(zipPath, FileMode.Open))
			{
				BinaryReader binaryReader = new BinaryReader(fileStream);
				BinaryWriter binaryWriter = new BinaryWriter(fileStream);
				byte[] buffer = new byte[4096];
				// Scans backwards from four bytes before the end, one byte at a time, looking for
				// the end-of-central-directory signature.
				int endOffset = -4;
				bool found = false;
				long length = fileStream.Length;
				while (Math.Abs(endOffset) < length)
				{
					fileStream.Seek(endOffset, SeekOrigin.End);
					if (binaryReader.ReadUInt32() == 101010256U)
					{
						fileStream.Seek(endOffset + 20, SeekOrigin.End);
						// Accepts a signature only if its record plus its comment end exactly at
						// the end of the file. Example: with no comment the record starts at -22,
						// the comment length at -2 is 0, and 0 + (-22) + 22 = 0. This rejects
						// signature bytes that merely appear inside the comment.
						if (binaryReader.ReadUInt16() + endOffset + 22 == 0)
						{
							found = true;
							break;
						}
					}
					endOffset--;
				}
				// If no record is found, the file is left untouched.
				if (found)
				{
					// Reads the total entry count at +10 and the central directory's start offset
					// at +16 from the end record.
					fileStream.Seek(endOffset + 10, SeekOrigin.End);
					ushort entryCount = binaryReader.ReadUInt16();
					fileStream.Seek(endOffset + 16, SeekOrigin.End);
					uint directoryOffset = binaryReader.ReadUInt32();
					fileStream.Seek(directoryOffset, SeekOrigin.Begin);
					for (int i = 0; i < entryCount; i++)
					{
						// Skips the 4-byte header signature, then overwrites version-made-by with
						// 30 and 3. Host byte 3 makes readers treat the upper 16 bits of the
						// external attributes as Unix mode bits.
						fileStream.Read(buffer, 0, 4);
						buffer[0] = 30;
						buffer[1] = 3;
						fileStream.Write(buffer, 0, 2);
						// Skips the 22 bytes from version-needed through uncompressed size,
						// reaching the three length fields.
						fileStream.Read(buffer, 0, 22);
						ushort nameLength = binaryReader.ReadUInt16();
						ushort extraLength = binaryReader.ReadUInt16();
						ushort commentLength = binaryReader.ReadUInt16();
						fileStream.Read(buffer, 0, 4);
						// Skips disk number and internal attributes; the external attributes start
						// here, followed by the local header offset.
						long attributePosition = fileStream.Position;
						fileStream.Read(buffer, 0, 8);
						fileStream.Read(buffer, 0, nameLength);
						// Drops the 7-character entry prefix that SaveIffFile adds and rebuilds
						// the output-directory path, so the name matches the keys of the
						// attributes dictionary.
						string filename = Path.Combine(Program.OutputDir, Encoding.UTF8.GetString(buffer, 0, nameLength).Substring(7));
						long nextPosition = fileStream.Position;
						fileStream.Seek(attributePosition, SeekOrigin.Begin);
						if (attributes.ContainsKey(filename))
						{
							binaryWriter.Write(attributes[filename]);
						}
						else
						{
							// Entries without a recorded mode get octal 644 (420) shifted into the
							// upper 16 bits.
							binaryWriter.Write(Convert.ToInt32("644", 8) << 16);
						}
						fileStream.Seek(nextPosition, SeekOrigin.Begin);
						// Steps over the extra field and comment in chunks of at most 4096 bytes,
						// to land on the next central-directory header.
						int skipLength = extraLength + commentLength;
						int j = 0;
						while (j < skipLength)
						{
							int chunk = Math.Min(skipLength - j, 4096);
							fileStream.Read(buffer, 0, chunk);
							j += chunk;
						}
					}
					fileStream.Flush();
				}
			}
		}

		/// <summary>
		/// Produces a single JavaScript file instead of an IFF. It contains the game description
		/// first, then each compiled code turned into JavaScript, then the runner script if one
		/// exists.
		/// </summary>
		public void WriteHtml5Output(GMAssets assets, string fileName)
		{
			StringBuilder stringBuilder = new StringBuilder();
			using (StringWriter stringWriter = new StringWriter(stringBuilder))
			{
				HTML5Saver.WriteGameDescription(assets, stringWriter);
				stringWriter.Flush();
			}
			foreach (GML2VM gml2VM in CompiledCodes)
			{
				new VM2JS().Decompile(gml2VM.Code.Name, this.Html5Code(gml2VM, 0L, gml2VM.VMB.Buffer.Position), stringBuilder);
				// Each function declared in the code is a function of its own, as in the CODE table.
				foreach (KeyValuePair<string, SubFunctionInfo> subFunction in gml2VM.Code.SubFunctions)
				{
					if (subFunction.Key != gml2VM.Code.Name)
						new VM2JS().Decompile(subFunction.Key, this.Html5Code(gml2VM, subFunction.Value.Offset, subFunction.Value.EndOffset), stringBuilder);
				}
			}
			// When the runner file is missing, the output still gets written, just without the
			// runner text.
			if (File.Exists(Program.HTMLRunner))
			{
				string value = File.ReadAllText(Program.HTMLRunner);
				stringBuilder.AppendLine();
				stringBuilder.Append(value);
				stringBuilder.AppendLine();
			}
			File.WriteAllText(fileName, stringBuilder.ToString(), Encoding.UTF8);
		}

		/// <summary>
		/// The code from start to end as a buffer of its own, with the bodies of the functions
		/// declared inside it zeroed (opcode 0, which VM2JS skips), and a spare zero word past the
		/// end for VM2JS's last block.
		/// </summary>
		private App.ProjectFiles.ByteBuffer Html5Code(GML2VM gml2VM, long start, long end)
		{
			// The four extra bytes stay zero because only end - start bytes are copied.
			byte[] bytes = new byte[end - start + 4];
			Array.Copy(gml2VM.VMB.Buffer.GetBuffer(), start, bytes, 0L, end - start);
			foreach (KeyValuePair<string, SubFunctionInfo> subFunction in gml2VM.Code.SubFunctions)
			{
				if (subFunction.Value.Offset > start && subFunction.Value.EndOffset <= end)
					Array.Clear(bytes, (int)(subFunction.Value.Offset - start), (int)(subFunction.Value.EndOffset - subFunction.Value.Offset));
			}
			App.ProjectFiles.ByteBuffer buffer = new App.ProjectFiles.ByteBuffer();
			buffer.Buffer.Write(bytes, 0, bytes.Length);
			// Trims the visible length back to the code itself after writing the padded array.
			buffer.Buffer.SetLength(end - start);
			return buffer;
		}

		public void SaveIffFile(GMAssets assets, string fileName)
		{
			// Above this maker value nothing is written at all.
			if (Program.MakerValue > 100040)
			{
				return;
			}
			assets.PrepareForWriting();
			// A failed compile stops the save before any file is created or deleted.
			if (!this.CompileAssets(assets))
			{
				return;
			}
			// Bit 40 of FunctionClassifications triggers CheckDataWin_Write for Zeus projects.
			if (Program.ZeusProject && (assets.FunctionClassifications & 1099511627776L) != 0L)
			{
				Program.CheckDataWin_Write();
			}
			// The experimental path writes JavaScript to fileName and skips every IFF, zip and
			// native-project step.
			if (Program.ExperimentalVM2JS)
			{
				this.WriteHtml5Output(assets, fileName);
				return;
			}
			// Builder setup runs before the data file is written; the matching Compile*Project
			// call near the end depends on the builder field set here.
			string name = Program.MachineType.Name;
			if (name == "iOS")
			{
				this.BuildIosOutput(assets);
			}
			else if (name == "tvOS")
			{
				this.BuildTvOsOutput(assets);
			}
			else if (name == "Mac")
			{
				this.BuildMacOutput(assets);
			}
			this.WriteExtensionOptions(assets);
			Program.Out.WriteLine("Saving IFF file... {0}", new object[]
			{
				fileName
			});
			List<FileTransferItem> files = new List<FileTransferItem>();
			Dictionary<string, uint> attributes = new Dictionary<string, uint>();
			// A .zip target becomes an archive with everything under an assets folder; any other
			// name gets the raw data file plus separate debug files.
			if (Path.GetExtension(fileName) == ".zip")
			{
				File.Delete(fileName);
				using (FileStream fileStream = File.Create(fileName))
				{
					ZipOutputStream zipOutputStream = new ZipOutputStream(fileStream);
					zipOutputStream.PutNextEntry(string.Format("assets\\game{0}", Program.MachineType.Extension));
					// The attributes dictionary passed here is read again for each included file's
					// zip entry and finally by ApplyZipFileAttributes.
					this.WriteDataFile(assets, zipOutputStream, files, attributes);
					if (Program.CompileToVM && Program.BuildType != "exe")
					{
						zipOutputStream.PutNextEntry("assets\\game.yydebug");
						this.WriteDebugFile(assets, zipOutputStream);
					}
					if (!string.IsNullOrEmpty(Program.OptionsIniFileName) && File.Exists(Program.OptionsIniFileName))
					{
						zipOutputStream.PutNextEntry("assets\\options.ini");
						byte[] optionsBytes = File.ReadAllBytes(Program.OptionsIniFileName);
						zipOutputStream.Write(optionsBytes, 0, optionsBytes.Length);
					}
					if (Program.MachineType.Name == "Mac")
					{
						string splashFile = string.Empty;
						Dictionary<string, string> configDictionary = assets.Options.ConfigDictionary;
						if (Program.ZeusProject)
						{
							// Zeus projects resolve the splash path through GetFullPath; others
							// join it to the project directory. Either way a missing file is
							// silently skipped.
							splashFile = assets.GetFullPath(configDictionary["option_mac_splash_png"]);
						}
						else
						{
							splashFile = Path.Combine(assets.PrependDir(""), configDictionary["option_mac_splash_png"]);
						}
						if (File.Exists(splashFile))
						{
							zipOutputStream.PutNextEntry("assets\\splash.png");
							byte[] splashBytes = File.ReadAllBytes(splashFile);
							zipOutputStream.Write(splashBytes, 0, splashBytes.Length);
						}
					}
					// CopyIncludedFiles appends to the same files list that WriteDataFile was
					// given, and every listed file that exists is packed below.
					this.CopyIncludedFiles(assets, files);
					foreach (FileTransferItem item in files)
					{
						if (File.Exists(item.SourceFileName))
						{
							// Assumes each source path lies under OutputDir. Example: with
							// OutputDir C:\out, C:\out\sub\a b.png becomes sub\a b.png, and for
							// File items sub\a_b.png, giving entry assets\sub\a_b.png.
							string relativeName = item.SourceFileName.Substring(Program.OutputDir.Length + 1);
							if (item.Type == AssetKind.File)
							{
								// Files of type File have their entry names lower-cased with
								// spaces replaced by underscores. Their permissions lookup below
								// still uses the original path.
								relativeName = relativeName.ToLower().Replace(' ', '_');
							}
							string entryName = Path.Combine("assets", relativeName);
							string extension = Path.GetExtension(entryName);
							// The compression level is set before PutNextEntry so it applies to
							// this entry: mp3 and ogg are stored uncompressed, everything else
							// gets best compression.
							if (extension == ".mp3" || extension == ".ogg")
							{
								zipOutputStream.CompressionLevel = Ionic.Zlib.CompressionLevel.None;
							}
							else
							{
								zipOutputStream.CompressionLevel = Ionic.Zlib.CompressionLevel.BestCompression;
							}
							ZipEntry zipEntry = zipOutputStream.PutNextEntry(entryName);
							if (attributes.ContainsKey(item.SourceFileName))
							{
								zipEntry.Attributes = (FileAttributes)attributes[item.SourceFileName];
							}
							zipEntry.AlternateEncoding = Encoding.UTF8;
							byte[] fileBytes = File.ReadAllBytes(item.SourceFileName);
							// Empty files still get an entry, just with no data written.
							if (fileBytes.Length != 0)
							{
								zipOutputStream.Write(fileBytes, 0, fileBytes.Length);
							}
						}
					}
					// The archive must be closed and its stream disposed before
					// ApplyZipFileAttributes reopens the file and edits its central directory.
					zipOutputStream.Close();
				}
				// Zeus builds also get a standalone debug file next to the zip, recorded in
				// Program.YYDebugFile.
				if (Program.ZeusProject && Program.CompileToVM && Program.BuildType != "exe")
				{
					Program.YYDebugFile = Path.ChangeExtension(fileName, ".yydebug");
					using (FileStream debugStream = File.Create(Program.YYDebugFile))
					{
						this.WriteDebugFile(assets, debugStream);
					}
				}
				this.ApplyZipFileAttributes(fileName, attributes);
			}
			else
			{
				// Any existing file is removed first so that File.Create starts from an empty
				// file.
				if (File.Exists(fileName))
				{
					File.Delete(fileName);
				}
				using (FileStream fileStream = File.Create(fileName))
				{
					this.WriteDataFile(assets, fileStream, files, attributes);
				}
				if (Program.CompileToVM && Program.BuildType != "exe")
				{
					using (FileStream debugStream = File.Create(Path.ChangeExtension(fileName, ".yydebug")))
					{
						this.WriteDebugFile(assets, debugStream);
					}
					if (Program.BigEndian)
					{
						// Writes a second debug file with BigEndian cleared, then restores the
						// flag. Later output keeps the original byte order only if WriteDebugFile does
						// not throw.
						Program.BigEndian = false;
						using (FileStream swappedStream = File.Create(Path.ChangeExtension(fileName, ".edyybug")))
						{
							this.WriteDebugFile(assets, swappedStream);
						}
						Program.BigEndian = true;
					}
				}
				// In the plain-file path, included files are copied but not packaged.
				this.CopyIncludedFiles(assets, files);
			}
			string platform = Program.MachineType.Name;
			// Only Mac, iOS and tvOS go on to build a native project, and only when the output is
			// an existing zip.
			if (platform != "Mac" && platform != "iOS" && platform != "tvOS")
			{
				return;
			}
			if (!File.Exists(fileName) || Path.GetExtension(fileName) != ".zip")
			{
				return;
			}
			using (ZipFile zipFile = ZipFile.Read(fileName))
			{
				foreach (ZipEntry entry in zipFile)
				{
					// Unpacks the assets/game.ios entry beside the zip, when present, so the
					// project build can find it on disk.
					if (entry.FileName.Equals("assets/game.ios"))
					{
						entry.Extract(Path.GetDirectoryName(fileName), ExtractExistingFileAction.OverwriteSilently);
					}
				}
			}
			if (platform == "Mac")
			{
				this.CompileMacProject(assets, fileName, files);
			}
			else if (platform == "iOS")
			{
				this.CompileIosProject(assets, fileName, files);
			}
			else
			{
				this.CompileTvOsProject(assets, fileName, files);
			}
		}

		/// <summary>
		/// Must run before CompileIosProject, which uses the builder created here.
		/// </summary>
		public void BuildIosOutput(GMAssets assets)
		{
			this.iosBuilder = new LLVM_iOS();
			this.iosBuilder.method_22(assets);
		}

		public void CompileIosProject(GMAssets assets, string fileName, List<FileTransferItem> files)
		{
			List<string> list = new List<string>();
			List<FileTransferItem> list2 = new List<FileTransferItem>(files);
			// Adds the arch.mm path in the Game folder beside the output file to the source list.
			list.Add(Path.GetDirectoryName(fileName) + "\\Game\\arch.mm");
			this.iosBuilder.imethod_9(Program.SafeFileName(Program.GameName), Program.OutputDir, list, list2, assets);
			this.iosBuilder.vmethod_3(assets);
		}

		public void BuildMacOutput(GMAssets assets)
		{
			this.macBuilder = new LLVM_Mac();
			this.macBuilder.method_18(assets);
		}

		public void CompileMacProject(GMAssets assets, string fileName, List<FileTransferItem> files)
		{
			List<string> list = new List<string>();
			List<FileTransferItem> list2 = new List<FileTransferItem>(files);
			// Unlike the iOS and tvOS builds, the Mac build also receives the extracted
			// assets\game.ios as an extra file; the caller's list is copied first so it is not
			// changed.
			list2.Add(new FileTransferItem(Path.GetDirectoryName(fileName) + "\\assets\\game.ios"));
			list.Add(Path.GetDirectoryName(fileName) + "\\Game\\arch.mm");
			this.macBuilder.imethod_9(Program.SafeFileName(Program.GameName), Program.OutputDir, list, list2, assets);
		}

		public void BuildTvOsOutput(GMAssets assets)
		{
			this.tvOsBuilder = new LLVM_tvOS();
			this.tvOsBuilder.method_21(assets);
		}

		public void CompileTvOsProject(GMAssets assets, string fileName, List<FileTransferItem> files)
		{
			List<string> list = new List<string>();
			List<FileTransferItem> list2 = new List<FileTransferItem>(files);
			list.Add(Path.GetDirectoryName(fileName) + "\\Game\\arch.mm");
			this.tvOsBuilder.imethod_9(Program.SafeFileName(Program.GameName), Program.OutputDir, list, list2, assets);
			this.tvOsBuilder.vmethod_3(assets);
		}

		/// <summary>
		/// Each extension writes its own options to an ini file before the IFF is saved.
		/// </summary>
		public void WriteExtensionOptions(GMAssets assets)
		{
			foreach (GMExtension gmextension in assets.Extensions)
			{
				gmextension.WriteOptionsToIniFile();
			}
		}

		private List<IFFSaver.CodeEntry> CodeEntries
		{
			get
			{
				return this.codeEntries;
			}
			set
			{
				this.codeEntries = value;
			}
		}

		/// <summary>
		/// Concatenates every compiled code buffer into one raw block and writes one table record
		/// per code and per nested function. It also sets each code's OutputBase, which the patch
		/// writers rely on, so this must run before them.
		/// </summary>
		public override void WriteCodeEntries(IList<GML2VM> codes, Stream stream, IFF iff)
		{
			long totalLength = 0L;
			List<byte[]> buffers = new List<byte[]>();
			this.CodeEntries = new List<IFFSaver.CodeEntry>();
			foreach (GML2VM gml2VM in codes)
			{
				byte[] bytes = gml2VM.VMB.Buffer.ToArray();
				// For now OutputBase is the code's offset inside the concatenated block; the first
				// record write adds the block's stream position to it.
				long outputBase = totalLength;
				buffers.Add(bytes);
				totalLength += bytes.Length;
				IFFSaver.CodeEntry entry = default(IFFSaver.CodeEntry);
				entry.Code = gml2VM;
				entry.Offset = 0L;
				entry.Name = gml2VM.Code.Name;
				entry.Length = bytes.Length;
				entry.NumLocals = ((gml2VM.Code.LocalVars != null) ? gml2VM.Code.LocalVars.Count : 0);
				// A main entry with no local variables gets flag 4, which ends up in the top three
				// bits of the arguments field.
				if (entry.NumLocals == 0)
				{
					entry.Flags = 4;
				}
				else
				{
					entry.Flags = 0;
				}
				int entryIndex = this.CodeEntries.Count;
				this.CodeEntries.Add(entry);
				gml2VM.OutputBase = outputBase;
				foreach (KeyValuePair<string, SubFunctionInfo> keyValuePair in gml2VM.Code.SubFunctions)
				{
					if (keyValuePair.Key == gml2VM.Code.Name)
					{
						// CodeEntry is a struct, so the modified copy has to be written back into
						// the list; changing entry alone would change nothing.
						entry.NumLocals = keyValuePair.Value.Locals.Count;
						this.CodeEntries[entryIndex] = entry;
					}
					else
					{
						IFFSaver.CodeEntry subEntry = default(IFFSaver.CodeEntry);
						subEntry.Code = gml2VM;
						subEntry.Offset = keyValuePair.Value.Offset;
						subEntry.Name = keyValuePair.Key;
						subEntry.NumLocals = keyValuePair.Value.NumLocals;
						subEntry.NumArguments = keyValuePair.Value.NumArguments;
						// A nested function shares its parent's buffer: Length is the parent's
						// length, and Offset locates it within that buffer.
						subEntry.Length = entry.Length;
						subEntry.Flags = keyValuePair.Value.Flags;
						this.CodeEntries.Add(subEntry);
					}
				}
			}
			long rawStart = -1L;
			// Points at the first slot of the offset table that WriteListChunk writes after its
			// count.
			long table = stream.Position + 4L;
			this.WriteListChunk<IFFSaver.CodeEntry>(this.CodeEntries, stream, iff, delegate(IFFSaver.CodeEntry codeEntry, Stream output, IFF target, long alignment)
			{
				// On the first record only, the raw block is written once ahead of all records and
				// padded to a 4-byte boundary.
				if (rawStart == -1L)
				{
					rawStart = stream.Position;
					foreach (byte[] buffer in buffers)
					{
						stream.Write(buffer, 0, buffer.Length);
					}
					while ((stream.Position & 3L) != 0L)
					{
						stream.WriteByte(0);
					}
					foreach (IFFSaver.CodeEntry existing in this.CodeEntries)
					{
						// Only main entries have Offset 0, so each code's OutputBase gains the
						// block position once and becomes an absolute stream position.
						if (existing.Offset == 0L)
						{
							existing.Code.OutputBase = existing.Code.OutputBase + rawStart;
						}
					}
					// Entry 0's record follows the block, so its table slot is set again here.
					long record = stream.Position;
					stream.Seek(table, SeekOrigin.Begin);
					stream.WriteInt32((int)record);
					stream.Seek(record, SeekOrigin.Begin);
				}
				stream.Align(alignment);
				if (Program.CompileVerbose)
				{
					Console.WriteLine("{0:X8} - {1}", codeEntry.Offset, codeEntry.Name);
				}
				target.WriteString(stream, codeEntry.Name);
				stream.WriteInt32((int)codeEntry.Length);
				stream.WriteInt16((short)codeEntry.NumLocals);
				// The low 13 bits hold the argument count and the high 3 bits the flags. Example:
				// 2 arguments with flags 4 gives 2 | 0x8000.
				stream.WriteInt16((short)(codeEntry.NumArguments | codeEntry.Flags << 13));
				// Stores the code's start relative to this field, as a negative distance. Example:
				// code at 0x100 and field at 0x400 gives -0x300.
				stream.WriteInt32((int)(-(stream.Position - codeEntry.Code.OutputBase)));
				stream.WriteInt32((int)codeEntry.Offset);
			});
		}

		/// <summary>
		/// Assigns every distinct variable a slot and writes one record per variable, each with the
		/// head of a chain linking all its uses in the written bytecode. Needs OutputBase from
		/// WriteCodeEntries; fills the VariableSlots that the local-variable tables read later.
		/// </summary>
		public override void WriteVariablePatches(IList<GML2VM> codes, Stream stream, IFF iff)
		{
			Dictionary<GML2VM.VariableSlotKey, List<long>> patchSites = new Dictionary<GML2VM.VariableSlotKey, List<long>>();
			Dictionary<GML2VM.VariableSlotKey, int> slots = new Dictionary<GML2VM.VariableSlotKey, int>();
			int maxLocals = 0;
			int maxIndex = -1;
			int codeIndex = 0;
			foreach (GML2VM gml2VM in codes)
			{
				gml2VM.VariableSlots = new Dictionary<GML2VM.VariableSlotKey, int>();
				int localCount = 0;
				foreach (int index in gml2VM.VarPatches.Keys)
				{
					foreach (GML2VM.VariablePatch patch in gml2VM.VarPatches[index])
					{
						if (patch.VariableType == GML2VM.EVariableType.EUNKNOWN)
						{
							Program.Out.WriteLine("Variable {0} Location {1} UNKNOWN!!!", GML2VM.Strings[index], patch.Offset);
						}
						// Locals are keyed per code by its index in codes, so the same local name
						// in two scripts gets two records; other kinds share one key across all
						// codes.
						GML2VM.VariableSlotKey key = new GML2VM.VariableSlotKey(index, patch.VariableType, (patch.VariableType == GML2VM.EVariableType.ELOCAL) ? codeIndex : -1);
						List<long> list;
						if (!patchSites.TryGetValue(key, out list))
						{
							list = new List<long>();
							patchSites.Add(key, list);
							// A slot is decided only the first time a key is seen; later uses of
							// the key only add patch sites.
							if (key.VariableType == GML2VM.EVariableType.EARGUMENT)
							{
								gml2VM.VariableSlots.Add(key, -6);
								slots.Add(key, -6);
							}
							else if (key.VariableType == GML2VM.EVariableType.ELOCAL)
							{
								gml2VM.VariableSlots.Add(key, index);
								slots.Add(key, index);
								localCount++;
							}
							else
							{
								string text = GML2VM.Strings[index];
								// Built-in, fixed, accessor and implicit names in non-JavaScript
								// code get slot -6 and do not raise maxIndex. JavaScript code
								// treats only names starting with argument, and null, that way.
								if (gml2VM.Code.pJavaScript == IntPtr.Zero && (GMLCompile.BuiltinVariables.ContainsKey(text) || GMLCompile.FixedVariables.ContainsKey(text) || GMLCompile.AccessorPropertyTable.ContainsKey(text) || GMLCompile.ImplicitVariables.ContainsKey(text)))
								{
									gml2VM.VariableSlots.Add(key, -6);
									slots.Add(key, -6);
								}
								else if (gml2VM.Code.pJavaScript != IntPtr.Zero && (text.StartsWith("argument") || text.Equals("null")))
								{
									gml2VM.VariableSlots.Add(key, -6);
									slots.Add(key, -6);
								}
								else
								{
									gml2VM.VariableSlots.Add(key, index);
									slots.Add(key, index);
									maxIndex = Math.Max(maxIndex, key.Index);
								}
							}
						}
						// Negative offsets count toward the variable's slot but add no patch site.
						if (patch.Offset >= 0L)
						{
							list.Add(patch.Offset + gml2VM.OutputBase);
						}
					}
				}
				codeIndex++;
				maxLocals = Math.Max(localCount, maxLocals);
			}
			// The highest string index used by a global or instance slot, plus one, is written
			// twice, then the largest number of distinct locals in any one code.
			stream.WriteInt32(maxIndex + 1);
			stream.WriteInt32(maxIndex + 1);
			stream.WriteInt32(maxLocals);
			bool verbose;
			if (verbose = Program.CompileVerbose)
			{
				Console.WriteLine("------------------------------------------------");
			}
			foreach (GML2VM.VariableSlotKey key in patchSites.Keys)
			{
				int index = key.Index;
				iff.WriteString(stream, GML2VM.Strings[index]);
				if (verbose)
				{
					Console.Write("{0} => ", GML2VM.Strings[index]);
				}
				// Each record is the name, a kind code and slot, the number of uses, and the first
				// use's absolute offset (-1 when there is none).
				if (key.VariableType == GML2VM.EVariableType.EGLOBAL)
				{
					stream.WriteInt32(-5);
					stream.WriteInt32(slots[key]);
					if (verbose)
					{
						Console.Write("GLOBAL - {0}", slots[key]);
					}
				}
				else if (key.VariableType == GML2VM.EVariableType.EINSTANCE)
				{
					stream.WriteInt32(-1);
					stream.WriteInt32(slots[key]);
					if (verbose)
					{
						Console.Write("SELF - {0}", slots[key]);
					}
				}
				else if (key.VariableType == GML2VM.EVariableType.ELOCAL)
				{
					stream.WriteInt32(-7);
					stream.WriteInt32(slots[key]);
					if (verbose)
					{
						Console.Write("LOCAL - {0}", slots[key]);
					}
				}
				else if (key.VariableType == GML2VM.EVariableType.ESTATIC)
				{
					stream.WriteInt32(-16);
					stream.WriteInt32(slots[key]);
					if (verbose)
					{
						Console.Write("STATIC - {0}", slots[key]);
					}
				}
				else
				{
					stream.WriteInt32(-6);
					stream.WriteInt32(0);
					if (verbose)
					{
						Console.Write("NOTSPEC - 0");
					}
				}
				stream.WriteInt32(patchSites[key].Count);
				stream.WriteInt32((patchSites[key].Count > 0) ? ((int)patchSites[key][0]) : -1);
				if (patchSites[key].Count > 0 & verbose)
				{
					Console.Write(" ->{0}", (int)patchSites[key][0]);
				}
				long position = stream.Position;
				for (int j = 0; j < patchSites[key].Count - 1; j++)
				{
					if (verbose)
					{
						Console.Write("->{0}", (int)patchSites[key][j + 1]);
					}
					// Links each use to the next one. The 4-byte operand after each site keeps its
					// top 5 bits, and its low 27 bits become the distance to the next site.
					// Example: sites 0x1000 and 0x1040 put 0x40 into the low bits at 0x1004. The
					// last site is left as written.
					stream.Seek(patchSites[key][j] + 4L, SeekOrigin.Begin);
					int operand = stream.ReadInt32();
					operand = ((operand & -134217728) | ((int)(patchSites[key][j + 1] - patchSites[key][j]) & 134217727));
					stream.Seek(patchSites[key][j] + 4L, SeekOrigin.Begin);
					stream.WriteInt32(operand);
				}
				// Returns to the end of the record so that the next record follows it.
				stream.Seek(position, SeekOrigin.Begin);
				if (verbose)
				{
					Console.WriteLine();
				}
			}
			if (verbose)
			{
				Console.WriteLine("------------------------------------------------");
			}
		}

		/// <summary>
		/// Writes one record per called function with a chain of its call sites, then a
		/// local-variable table per code. It relies on OutputBase and VariableSlots already being
		/// set by the two earlier writers.
		/// </summary>
		public override void WriteFunctionPatches(IList<GML2VM> codes, Stream stream, IFF iff)
		{
			Dictionary<int, List<long>> patchSites = new Dictionary<int, List<long>>();
			foreach (GML2VM gml2VM in codes)
			{
				foreach (int index in gml2VM.FuncPatches.Keys)
				{
					List<long> sites;
					if (!patchSites.TryGetValue(index, out sites))
					{
						sites = new List<long>();
						patchSites.Add(index, sites);
					}
					foreach (long site in gml2VM.FuncPatches[index])
					{
						// Call sites from every code are merged under the function's string index,
						// in code order, as absolute positions.
						sites.Add(site + gml2VM.OutputBase);
					}
				}
			}
			stream.WriteInt32(patchSites.Count);
			foreach (int index in patchSites.Keys)
			{
				// Indexes outside the string table are written with an empty name.
				string text = (index >= 0 && index < GML2VM.Strings.Count) ? GML2VM.Strings[index] : string.Empty;
				iff.WriteString(stream, text);
				stream.WriteInt32(patchSites[index].Count);
				stream.WriteInt32((int)patchSites[index][0]);
				long position = stream.Position;
				for (int j = 0; j < patchSites[index].Count - 1; j++)
				{
					stream.Seek(patchSites[index][j], SeekOrigin.Begin);
					// Unlike variable chains, the whole 32-bit word at the site itself is replaced
					// by the distance to the next call site.
					stream.WriteInt32((int)(patchSites[index][j + 1] - patchSites[index][j]));
				}
				stream.Seek(position, SeekOrigin.Begin);
			}
			stream.WriteInt32(codes.Count);
			foreach (GML2VM gml2VM2 in codes)
			{
				long countPosition = stream.Position;
				// A zero count is reserved first and filled in once the locals have been counted,
				// then the stream returns to the end.
				stream.WriteInt32(0);
				int value = 0;
				iff.WriteString(stream, gml2VM2.Code.Name);
				foreach (GML2VM.VariableSlotKey key in gml2VM2.VariableSlots.Keys)
				{
					int slot = gml2VM2.VariableSlots[key];
					string text2 = GML2VM.Strings[key.Index];
					if (key.VariableType == GML2VM.EVariableType.ELOCAL)
					{
						stream.WriteInt32(slot);
						iff.WriteString(stream, text2);
						value++;
					}
				}
				long endPosition = stream.Position;
				stream.Seek(countPosition, SeekOrigin.Begin);
				stream.WriteInt32(value);
				stream.Seek(endPosition, SeekOrigin.Begin);
			}
		}

		/// <summary>
		/// Flattens the nested functions of all codes, including the entry named after the code
		/// itself, and writes one record per function: index, name, code length, argument names and
		/// local names.
		/// </summary>
		public override void WriteSubFunctions(IList<GML2VM> codes, Stream stream, IFF iff)
		{
			List<SubFunctionInfo> list;
			List<SubFunctionInfo> list2 = new List<SubFunctionInfo>();
			foreach (GML2VM gml2VM in codes)
			{
				IEnumerable<SubFunctionInfo> collection = from keyValuePair in gml2VM.Code.SubFunctions
														  select keyValuePair.Value;
				list2.AddRange(collection);
			}
			list = list2;
			// A leading 1 is written before the list.
			int marker = 1;
			stream.WriteInt32(marker);
			this.WriteListChunk<SubFunctionInfo>(list, stream, iff, delegate(SubFunctionInfo subFunction, Stream output, IFF target, long alignment)
			{
				output.Align(alignment);
				output.WriteInt32(subFunction.CompiledIndex);
				target.WriteString(output, subFunction.Undecorated);
				// The length is clamped at zero when the end offset lies before the start.
				long codeLength = Math.Max(subFunction.EndOffset - subFunction.Offset, 0L);
				output.WriteInt32((int)codeLength);

				int argumentCount = (subFunction.Args != null) ? subFunction.Args.Count : 0;
				output.WriteInt32(argumentCount);
				for (int i = 0; i < argumentCount; i++)
				{
					string name = subFunction.Args[i];
					target.WriteString(output, name);
				}

				int localCount = (subFunction.LocalNames != null) ? subFunction.LocalNames.Count : 0;
				output.WriteInt32(localCount);
				for (int j = 0; j < localCount; j++)
				{
					string name2 = subFunction.LocalNames[j];
					target.WriteString(output, name2);
				}
			});
		}

		/// <summary>
		/// Writes one string per CodeEntries item, so nested functions repeat their parent code's
		/// text and the count matches the code table.
		/// </summary>
		public override void WriteCodeNames(IList<GML2VM> codes, Stream stream, IFF iff)
		{
			this.WriteListChunk<IFFSaver.CodeEntry>(this.CodeEntries, stream, iff, delegate(IFFSaver.CodeEntry codeEntry, Stream output, IFF target, long alignment)
			{
				output.Align(alignment);
				target.WriteString(output, codeEntry.Code.Code.Code);
			});
		}

		/// <summary>
		/// Writes the same per-code local table as WriteFunctionPatches, but as an aligned list
		/// chunk.
		/// </summary>
		public override void WriteLocalVariables(IList<GML2VM> codes, Stream stream, IFF iff)
		{
			this.WriteListChunk<GML2VM>(codes, stream, iff, delegate(GML2VM code, Stream output, IFF target, long alignment)
			{
				output.Align(alignment);
				long position = output.Position;
				// A placeholder count is written here and backfilled after the locals have been
				// counted.
				output.WriteInt32(0);
				int value = 0;
				target.WriteString(output, code.Code.Name);
				foreach (GML2VM.VariableSlotKey key in code.VariableSlots.Keys)
				{
					int slot = code.VariableSlots[key];
					string text = GML2VM.Strings[key.Index];
					if (key.VariableType == GML2VM.EVariableType.ELOCAL)
					{
						output.WriteInt32(slot);
						target.WriteString(output, text);
						value++;
					}
				}
				long position2 = output.Position;
				output.Seek(position, SeekOrigin.Begin);
				output.WriteInt32(value);
				output.Seek(position2, SeekOrigin.Begin);
			});
		}

		public override void WriteVmIndices(IList<GML2VM> codes, Stream stream, IFF iff)
		{
			// One VM index per CodeEntries item, taken from the parent code, so nested functions
			// carry their parent's index.
			int count = this.CodeEntries.Count;
			stream.WriteInt32(count);
			foreach (IFFSaver.CodeEntry entry in this.CodeEntries)
			{
				int vmindex = entry.Code.Code.VMIndex;
				stream.WriteInt32(vmindex);
			}
			// Follows with each code's debug info values, prefixed by their count.
			this.WriteListChunk<GML2VM>(codes, stream, iff, delegate(GML2VM code, Stream output, IFF target, long alignment)
			{
				output.Align(alignment);
				output.WriteInt32(code.DebugInfo.Count);
				foreach (int value in code.DebugInfo)
				{
					output.WriteInt32(value);
				}
			});
		}

		/// <summary>The strings of the bytecode (push.s operands are indexes into them).</summary>
		protected override IList<string> CodeStrings()
		{
			return GML2VM.Strings;
		}

		/// <summary>
		/// Each string is aligned and written as its own list element.
		/// </summary>
		public override void WriteStrings(IList<string> strings, Stream stream, IFF iff)
		{
			this.WriteListChunk<string>(strings, stream, iff, delegate(string text, Stream output, IFF target, long alignment)
			{
				output.Align(alignment);
				target.WriteString(output, text);
			});
		}

		/// <summary>
		/// A value type: copies taken from CodeEntries must be stored back to take effect. Offset
		/// is the position inside the parent code's buffer, and Length is always the parent
		/// buffer's length.
		/// </summary>
		private struct CodeEntry
		{
			public GML2VM Code { get; set; }

			public long Offset { get; set; }

			public long Length { get; set; }

			public int NumLocals { get; set; }

			public int NumArguments { get; set; }

			public int Flags { get; set; }

			public string Name { get; set; }
		}
	}
}
