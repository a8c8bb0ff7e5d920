using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SolbeTec.Resources;
using App.Compiler.Options;
using App.Json;
using CurveHandles;
using Naming;

namespace GMAssetCompiler
{
    internal partial class WADSaver<TCode> where TCode : ICodeHost, new()
    {
        private const int NUM_SCRIPT_HEADER_SIZE = 17;

        private const int NUM_LIBRARY_ASSETS = 3;
        private const int NUM_BASIC_ASSETS = 9;
        private const int NUM_BROKENRESERVED_PLACEHOLDERS = 2;
        private const int NUM_DEBUG_ASSETS = 3;
        private const int NUM_VM3_EXT_ASSETS = 2;
        private const int NUM_GML_ASSETS = 1;
        private const int NUM_SHADER_ASSETS = 1;
        private const int NUM_FILTER_ASSETS = 1;
        private const int NUM_TEXTURE_PACK_ASSETS = 1;
        private const int NUM_UNSCALED_TEXPAGES_ASSETS = 1;
        private const int NUM_TEXPAGE_ALLOC_ASSETS = 1;
        private const int NUM_EMBEDDED_IMAGE_ASSETS = 1;

        /// <summary>
        /// The SPLIST_ values are distinct single bits from 0x1 up to 0x10000000, so any set of
        /// them can be OR-ed into one long and tested with &amp;.
        /// </summary>
        private const long SPLIST_MASKED = 0x1;
        private const long SPLIST_BACKWARDS = 0x2;
        private const long SPLIST_HORIZONTAL_INV = 0x4;
        private const long SPLIST_VERTICAL_INV = 0x8;
        private const long SPLIST_NORMCOLLIS = 0x10;
        private const long SPLIST_PRECISECOLLIS = 0x20;
        private const long SPLIST_RESERVED = 0x40;
        private const long SPLIST_DEBUG = 0x80;
        private const long SPLIST_RESERVED_DND = 0x100;
        private const long SPLIST_BACKGROUND_PREVIEW = 0x200;
        private const long SPLIST_HTML5_HIDDEN = 0x400;
        private const long SPLIST_REDIRECT = 0x800;
        private const long SPLIST_WIDTH = 0x1000;
        private const long SPLIST_HEIGHT = 0x2000;
        private const long SPLIST_XOFFSET = 0x4000;
        private const long SPLIST_YOFFSET = 0x8000;
        private const long SPLIST_MIPMAP = 0x10000;
        private const long SPLIST_LEFT = 0x20000;
        private const long SPLIST_RIGHT = 0x40000;
        private const long SPLIST_TOP = 0x80000;
        private const long SPLIST_BOTTOM = 0x100000;
        private const long SPLIST_NATIVE_APPLICATION = 0x200000;
        private const long SPLIST_COLLISION_KERN = 0x400000;
        private const long SPLIST_COLLISION_FREQ = 0x800000;
        private const long SPLIST_COLLISION_FAST = 0x1000000;
        private const long SPLIST_COLLISION_DEBUG = 0x2000000;
        private const long SPLIST_USES_IMAGESPEED = 0x4000000;
        private const long SPLIST_IMAGESPEED = 0x8000000;
        private const long SPLIST_SUBSPHERE_CENTRE_X = 0x10000000;

        private const int SEQTRACK_HEADER_SIZE = 2;

        private const int VM3_BLOB_HEADER_SIZE = -2147483648;
        #region Member Variables
        private const long sequencePos = -1000;

        // Texture pages
        public static TexturePage CurrentTexturePage;

        /// <summary>
        /// CompileAssets clears WaveTable at its start, so it must already be created.
        /// </summary>
        public static SortedList<string, Wave> WaveTable;
        public static SortedList<string, Wave>[] WaveTables;

        /// <summary>
        /// An entry's position in this list is what CompiledIndex values hold until the final pass
        /// of CompileAssets rewrites them, so an index must be taken while it equals the position
        /// the code is about to get.
        /// </summary>
        public static List<TCode> CompiledCodes;
        /// <summary>
        /// Keyed by full function name such as gml_Script_foo; the first entry for a name wins, and
        /// later ones only print an error and set ExitCode to 1.
        /// </summary>
        public static Dictionary<string, FunctionMetadata> ScriptInfos;
        public static List<TCode> GlobalScriptCodes;
        public static List<TCode> AtGameEndCodes;
        /// <summary>
        /// Gets one name per instance creation or pre-create code, in the order those codes are
        /// appended, so an instance with both appears twice.
        /// </summary>
        public static List<string> InstanceNames;

        private Dictionary<string, int> nameIndices;
        #endregion
        #region Save
        /// <summary>
        /// Splits an extension include file into functions at each "#define name" line, the lines
        /// up to the next #define forming that function's body. For "#define foo / return 1; /
        /// #define bar / return 2;" it adds gml_Script_foo and gml_Script_bar to CompiledCodes,
        /// ScriptInfos and Program.Assets.Scripts. A missing file prints an error, sets ExitCode to
        /// 1 and adds nothing.
        /// </summary>
        public void LoadExtensionInclude(GMExtension extension, GMExtensionInclude include)
        {
            string ffilename = Path.Combine(extension.Folder, include.Filename);
            if (File.Exists(ffilename) == false)
            {
                Program.WriteError("File {0} is missing.", ffilename);
                Program.ExitCode = 1;
                return;
            }

            string[] list = File.ReadAllLines(ffilename);

            StringBuilder script = new();
            // Starts empty, so lines before the first #define are gathered but dropped when that
            // #define resets the buffer.
            string currentfunction = "";
            for (int i = 0; i < list.Length; i++)
            {
                // The trimmed line is only used to spot #define; body lines are kept untrimmed.
                string ffstring = list[i].Trim();
                if (ffstring.StartsWith("#define"))
                {
                    // handle current script
                    if (string.IsNullOrEmpty(currentfunction) == false && string.IsNullOrEmpty(script.ToString()) == false)
                    {
                        // A function is emitted only when it has a name and a non-empty body, so a
                        // #define followed directly by another yields nothing.
                        GMScript gscript = new(script.ToString()); // create script
                        // Taken before the entry is appended, for the final pass of CompileAssets,
                        // which reads it as a position in CompiledCodes.
                        gscript.CompiledIndex = CompiledScript.nextCodeIndex;

                        // create code entry
                        CompiledScript gcode = new(Program.Assets, "gml_Script_" + currentfunction, gscript.Script, eScriptKind.GML, CodeOwnerKind.Function, false, null, null, -1);
                        gcode.SourceFileName = ffilename;
                        TCode ch = new();
                        ch.Code = gcode;
                        gscript.Code = gcode;

                        CompiledCodes.Add(ch);
                        string fname = $"gml_Script_{currentfunction}";
                        if (!ScriptInfos.ContainsKey(fname))
                        {
                            // Unlike project scripts, whose ScriptInfos entry starts empty, an
                            // extension function's metadata takes the compiled code's local and
                            // static variables and argument count.
                            FunctionMetadata ft = new(gcode.LocalVars, gcode.StaticVars, false, gcode.NumArguments, new List<string>());
                            ScriptInfos.Add(fname, ft);
                        }
                        else
                        {
                            Program.Out.WriteLine("Error : duplicate script name found {0} in extension {1} in file {2}", currentfunction, extension.Name, include.Filename);
                            Program.ExitCode = 1;
                        }
                        // Added to the project's script list even when the name was a duplicate.
                        Program.Assets.Scripts.Add(new KeyValuePair<string, GMScript>(fname, gscript));
                    }

                    // Split on single spaces and tabs without dropping empty parts, so the name
                    // must follow "#define" after exactly one separator; "#define  foo" gives an
                    // empty name and its body is dropped.
                    string[] stringsplit = ffstring.Split(new char[] { ' ', '\t' });
                    if (stringsplit.Length > 1)
                    {
                        currentfunction = stringsplit[1];
                    }
                    else
                    {
                        currentfunction = string.Empty;
                    }
                    script.Length = 0;
                }
                else
                {
                    script.AppendLine(list[i]);
                }
            }

            // SAVE CURRENT SCRIPT
            if (string.IsNullOrEmpty(currentfunction) == false && string.IsNullOrEmpty(script.ToString()) == false)
            {
                // The last function has no #define after it, so it is flushed here; its index is
                // CompiledCodes.Count, the position it is about to take.
                GMScript gscript = new(script.ToString());
                CompiledScript gcode = new(Program.Assets, "gml_Script_" + currentfunction, gscript.Script, eScriptKind.GML, CodeOwnerKind.Function, false, null, null, -1);
                gcode.SourceFileName = ffilename;
                TCode ch = new();
                ch.Code = gcode;
                gscript.Code = gcode;

                gscript.CompiledIndex = CompiledCodes.Count;
                CompiledCodes.Add(ch);
                string fname = $"gml_Script_{currentfunction}";
                if (!ScriptInfos.ContainsKey(fname))
                {
                    FunctionMetadata ft = new(gcode.LocalVars, gcode.StaticVars, false, gcode.NumArguments, new List<string>());
                    ScriptInfos.Add(fname, ft);
                }
                else
                {
                    Program.Out.WriteLine("Error : duplicate script name found {0} in extension {1} in file {2}", currentfunction, extension.Name, include.Filename);
                    Program.ExitCode = 1;
                }
                Program.Assets.Scripts.Add(new KeyValuePair<string, GMScript>(fname, gscript));
            }
        }
        /// <summary>
        /// Keeps every object placed in a room or named in GMLCompile.ResolvedResourceNames,
        /// together with its whole parent chain, and nulls out the value of every other entry. Keys
        /// and positions stay, so remaining objects keep their indices and later passes skip the
        /// null values. Object names and IdRefs must be unique for the lookups to build, and every
        /// instance object and parent id must be among the objects.
        /// </summary>
        public void RemoveUnusedObjects(GMAssets assets)
        {
            Dictionary<string, GMObject> objlup = assets.Objects.ToDictionary(x => x.Key, x => x.Value);
            Dictionary<IdReference, GMObject> objidlup = assets.Objects.ToDictionary(x => x.Value.IdRef, x => x.Value);
            Dictionary<IdReference, IdReference> keepObjects = new();

            // for order-independence, first add all objects directly reachable from instances in rooms.
            foreach (var room in assets.Rooms)
            {
                if (room.Value != default)
                {
                    foreach (GMInstance instance in room.Value.Instances)
                    {
                        // An object already kept had its parents added with it, so its chain is
                        // not walked again.
                        if (keepObjects.ContainsKey(instance.ObjectId) == false)
                        {
                            // add current and parents
                            IdReference objid = instance.ObjectId;
                            // Walks up ParentId until the default id: an instance of obj_child
                            // whose parent is obj_base keeps both, even if obj_base is never
                            // placed.
                            do
                            {
                                keepObjects[objid] = objid;
                                objid = objidlup[objid].ParentId;
                            }
                            while (objid != default);
                        }
                    }
                }
            }

            // Each value is looked up as an object name; names that are not objects are passed
            // over.
            foreach (var utv in GMLCompile.ResolvedResourceNames)
            {
                GMObject utvobj = null;
                if (objlup.TryGetValue(utv.Value, out utvobj))
                {
                    // add current and parents
                    IdReference objid = utvobj.IdRef;
                    do
                    {
                        keepObjects[objid] = objid;
                        objid = objidlup[objid].ParentId;
                    }
                    while (objid != default);
                }
            }

            // Entries are replaced by index rather than removed, keeping each key in its slot.
            for (int i = 0; i < assets.Objects.Count; i++)
            {
                var kvp = assets.Objects[i];
                GMObject value = kvp.Value;

                if (keepObjects.ContainsKey(value.IdRef) == false)
                {
                    assets.Objects[i] = new KeyValuePair<string, GMObject>(kvp.Key, null);
                }
            }
        }
        public bool CompileAssets(GMAssets assets)
        {
            bool bStatus = true;

            // The first page's size comes from the --tpage-width and --tpage-height settings.
            CurrentTexturePage = new TexturePage(2, 2, 0, 0, Program.TexturePageWidth, Program.TexturePageHeight);

            WADSaver<TCode>.WaveTable.Clear();

            // Handle basic state
            WADSaver<TCode>.CompiledCodes.Clear();
            // Everything below runs only when RemoveDND is set; otherwise the method returns true
            // with CompiledCodes empty.
            if (Program.RemoveDND)
            {
                Program.Out.Write("Compile Constants...");
                if (GMLCompile.CompileGlobalGMLConstants(assets) == false) // dnd removal purposefully happens after constants compiled
                {
                    // A constant failure ends the compile at once with false; later passes never
                    // run.
                    return false;
                }

                Program.Out.WriteLine("finished.");

                // Remove dead code
                Program.Out.Write("Remove DnD...");
                assets.RemoveDeadCode();
                Program.Out.WriteLine("finished.");

                // Reset together with the cleared CompiledCodes, so each CompiledIndex taken below
                // equals the position of the entry about to be appended.
                CompiledScript.nextCodeIndex = 0;
                Program.Out.Write("Compile Scripts...");
                foreach (var script in assets.Scripts)
                {
                    // A null or empty script is not compiled; an empty one gets CompiledIndex -1,
                    // which the final pass keeps as -1.
                    if ((script.Value != null) && (!(string.IsNullOrEmpty(script.Value.Script))))
                    {
                        script.Value.CompiledIndex = CompiledScript.nextCodeIndex;
                        // Uses the script's own Kind, not Program.DefaultCodeKind, and is also
                        // listed among GlobalScriptCodes.
                        CompiledScript code = new(assets, "gml_GlobalScript_" + script.Key, script.Value.Script, script.Value.Kind, CodeOwnerKind.Function, false, null, null, -1);
                        code.SourceFileName = script.Value.SourceFileName;
                        script.Value.Code = code;

                        TCode ch = new();
                        ch.Code = code;
                        CompiledCodes.Add(ch);
                        GlobalScriptCodes.Add(ch); // add GlobalScripts to a list of their own
                        // The script's own entry gets empty metadata; SaveCodeFunctions then
                        // registers each function declared inside it.
                        if (!ScriptInfos.ContainsKey(code.Name)) // check for duplicate assets
                        {
                            FunctionMetadata ft = new(new Dictionary<string, string>(), new Dictionary<string, string>(), false, 0, new List<string>());
                            ScriptInfos.Add(code.Name, ft);
                        }
                        else
                        {
                            Program.Out.WriteLine("Error : duplicate script name found {0}", code.Name);
                            Program.ExitCode = 1;
                        }
                        SaveCodeFunctions(code);
                    }
                    else if (script.Value != null)
                    {
                        script.Value.CompiledIndex = -1;
                    }
                }
                Program.Out.WriteLine("finished.");

                Program.Out.Write("Compile Rooms...");
                foreach (var room in assets.Rooms)
                {
                    if (room.Value != null)
                    {
                        GMRoom.CheckForDuplicateLayers(room.Value); // remove duplicate layers

                        if (string.IsNullOrEmpty(room.Value.Code) == false)
                        {
                            room.Value.CompiledIndex = CompiledScript.nextCodeIndex;
                            // Named gml_Room_<cleaned room name>_Create and compiled with the
                            // room's own CodeKind.
                            string codeName = "gml_Room_" + HTML5Saver.CleanCodeName(room.Key) + "_Create";

                            CompiledScript roomCode = new(assets, codeName, room.Value.Code, room.Value.CodeKind, CodeOwnerKind.RoomCreationCode, false, null, codeName, -1);
                            TCode ch = new();
                            ch.Code = roomCode;
                            roomCode.SourceFileName = room.Value.SourceFileName;

                            // Passing the code name as suffix registers a function foo declared
                            // here as gml_Script_foo_<code name>, so the same function name in two
                            // rooms does not collide.
                            SaveCodeFunctions(roomCode, codeName);
                            CompiledCodes.Add(ch);
                        }

                        int numCreateCodes = 0;

                        // Ignored instances and their ids are collected and removed only after the
                        // loop, so the instance collection is not changed while it is enumerated.
                        List<GMInstance> removeInstances = new();
                        List<int> removeIds = new();
                        foreach (var instance in room.Value.Instances)
                        {
                            if (instance.Ignore)
                            {
                                removeInstances.Add(instance);
                                removeIds.Add(instance.Id);
                            }
                            else if (string.IsNullOrEmpty(instance.Code) == false)
                            {
                                instance.CompiledIndex = CompiledScript.nextCodeIndex;
                                int iindex = instance.CompiledIndex;
                                // For ZeusProject the name number is a per-room counter shared by
                                // create and pre-create codes: an instance with both in room rm
                                // gets gml_RoomCC_rm_0_Create and gml_RoomCC_rm_1_PreCreate.
                                // Otherwise the number is the global code index. CompiledIndex
                                // holds the global index either way.
                                if (Program.ZeusProject)
                                {
                                    iindex = numCreateCodes++;
                                }
                                string codeName = "gml_RoomCC_" + HTML5Saver.CleanCodeName(room.Key) + "_" + iindex + "_Create";
                                CompiledScript instanceCode = new(assets, codeName, instance.Code, Program.DefaultCodeKind, CodeOwnerKind.InstanceCreationCode, false, null, codeName, -1);
                                TCode ch = new();
                                ch.Code = instanceCode;
                                instanceCode.SourceFileName = room.Value.SourceFileName;

                                CompiledCodes.Add(ch);
                                InstanceNames.Add(instance.Name);
                            }
                            if (!string.IsNullOrEmpty(instance.PreCreateCode))
                            {
                                instance.CompiledPreCreateIndex = CompiledScript.nextCodeIndex;
                                int iindex = instance.CompiledPreCreateIndex;
                                if (Program.ZeusProject)
                                {
                                    iindex = numCreateCodes++;
                                }
                                string codeName = "gml_RoomCC_" + HTML5Saver.CleanCodeName(room.Key) + "_" + iindex + "_PreCreate";
                                CompiledScript instanceCode = new(assets, codeName, instance.PreCreateCode, Program.DefaultCodeKind, CodeOwnerKind.InstanceCreationCode, false, null, codeName, -1);
                                TCode ch = new();
                                ch.Code = instanceCode;
                                instanceCode.SourceFileName = room.Value.SourceFileName;

                                CompiledCodes.Add(ch);
                                InstanceNames.Add(instance.Name);
                            }
                        }

                        // Remove ignored instances
                        foreach (var removeInstance in removeInstances)
                        {
                            room.Value.Instances.Remove(removeInstance);
                        }

                        // Now remove links to this instance
                        foreach (var rlayer in room.Value.Layers)
                        {
                            // Instance layers lose the ids of removed instances, and asset layers
                            // lose ignored sprites, tiles and sequences.
                            GMInstanceLayer ilayer = rlayer as GMInstanceLayer;
                            if (ilayer != null)
                            {
                                // The index advances only when nothing is removed, so the element
                                // that shifts into slot i is checked next: for [a(ignored), b], a
                                // goes and b is tested at index 0.
                                for (int i = 0; i < ilayer.InstanceIDs.Count;)
                                {
                                    if (removeIds.Contains(ilayer.InstanceIDs[i]))
                                    {
                                        ilayer.InstanceIDs.RemoveAt(i);
                                    }
                                    else
                                    {
                                        i++;
                                    }
                                }
                            }
                            else
                            {
                                GMAssetLayer alayer = rlayer as GMAssetLayer;
                                if (alayer != null)
                                {
                                    int i = 0;
                                    int count = alayer.Sprites.Count;
                                    while (i < count)
                                    {
                                        if (alayer.Sprites[i].Ignore)
                                        {
                                            alayer.Sprites.RemoveAt(i);
                                            count--;
                                        }
                                        else
                                        {
                                            i++;
                                        }
                                    }
                                    i = 0;
                                    count = alayer.Tiles.Count;
                                    while (i < count)
                                    {
                                        if (alayer.Tiles[i].Ignore)
                                        {
                                            alayer.Tiles.RemoveAt(i);
                                            count--;
                                        }
                                        else
                                        {
                                            i++;
                                        }
                                    }
                                    i = 0;
                                    count = alayer.Sequences.Count;
                                    while (i < count)
                                    {
                                        if (alayer.Sequences[i].Ignore)
                                        {
                                            alayer.Sequences.RemoveAt(i);
                                            count--;
                                        }
                                        else
                                        {
                                            i++;
                                        }
                                    }

                                }
                            }
                        }

                    }
                }


                Program.Out.WriteLine("finished.");

                // Runs after the room pass, so instances removed as ignored no longer keep their
                // objects alive.
                if (Program.RemoveUnused)
                {
                    RemoveUnusedObjects(assets);
                }

                Program.Out.Write("Compile Objects...");
                foreach (var o in assets.Objects)
                {
                    if (o.Value != null)
                    {
                        // Object code names only replace spaces with underscores, unlike the other
                        // passes, which use CleanCodeName.
                        string baseCodeName = "gml_Object_" + o.Key.Replace(' ', '_');

                        // Counts the outer event groups, including ones without code, and is
                        // passed with each subtype to build the event's padded name.
                        int numCollisionEvents = 0;
                        foreach (var EventTypes in o.Value.Events)
                        {
                            // Only events whose first action is code are compiled, and only that
                            // action's first argument is used as the source.
                            foreach (var subtypeEvent in EventTypes)
                            {
                                // Handle code events
                                if ((subtypeEvent.Event != null) && (subtypeEvent.Event.Actions != null) && (subtypeEvent.Event.Actions.Count > 0) && (subtypeEvent.Event.Actions[0].Kind == eAction.Code))
                                {
                                    string codeName = baseCodeName + "_" + HTML5Saver.GetEventNumberStringPadded(numCollisionEvents, subtypeEvent.SubType);
                                    subtypeEvent.Event.CompiledIndex = CompiledScript.nextCodeIndex;
                                    if (subtypeEvent.Event.Actions[0].Args.Count > 0)
                                    {
                                        CompiledScript tcode = new(assets, codeName, subtypeEvent.Event.Actions[0].Args[0], Program.DefaultCodeKind, CodeOwnerKind.ObjectEvent, false, null, codeName, -1);
                                        tcode.SourceFileName = o.Value.SourceFileName;
                                        TCode ch = new();
                                        ch.Code = tcode;
                                        CompiledCodes.Add(ch);
                                    }

                                }
                            }
                            numCollisionEvents++;
                        }

                    }
                } // Objects
                Program.Out.WriteLine("finished.");

                Program.Out.Write("Compile Timelines...");
                foreach (var t in assets.TimeLines)
                {
                    if (t.Value != null)
                    {
                        // Counts only moments that produce code, not entry positions: if entries 0
                        // and 2 have code and entry 1 does not, the names end in _0 and _1.
                        int moment = 0;
                        foreach (var moments in t.Value.Entries)
                        {
                            if ((moments.Event != null) && (moments.Event.Actions != null) && (moments.Event.Actions.Count > 0) &&
                                (moments.Event.Actions[0].Kind == eAction.Code) && (moments.Event.Actions[0].Args.Count > 0))
                            {
                                moments.Event.CompiledIndex = CompiledScript.nextCodeIndex;
                                string codeName = "Timeline_" + HTML5Saver.CleanCodeName(t.Key) + "_" + moment;
                                CompiledScript tcode = new(assets, codeName, moments.Event.Actions[0].Args[0], Program.DefaultCodeKind, CodeOwnerKind.ObjectEvent, false, null, codeName, -1);
                                TCode ch = new();
                                ch.Code = tcode;
                                tcode.SourceFileName = t.Value.SourceFileName;
                                CompiledCodes.Add(ch);
                                moment++;
                            }
                        }
                    }
                }
                Program.Out.WriteLine("finished.");


                Program.Out.Write("Compile Triggers...");
                foreach (var trig in assets.Triggers)
                {
                    if (trig != null)
                    {
                        trig.CompiledIndex = CompiledScript.nextCodeIndex;
                        string codeName = "gml_Trigger_" + HTML5Saver.CleanCodeName(trig.Name);
                        // The trigger's Condition is compiled as a TriggerCheckCode entry named
                        // gml_Trigger_<cleaned name>.
                        CompiledScript tcode = new(assets, codeName, trig.Condition, Program.DefaultCodeKind, CodeOwnerKind.TriggerCheckCode, false, null, codeName, -1);
                        TCode ch = new();
                        ch.Code = tcode;
                        tcode.SourceFileName = trig.SourceFileName;

                        CompiledCodes.Add(ch);
                    }
                }
                Program.Out.WriteLine("finished.");

                Program.Out.Write("Compile Extensions...");
                foreach (GMExtension gmextension in assets.Extensions)
                {
                    // An extension is used when it has no config masks, no mask for
                    // Program.Config, or a mask sharing a bit with Program.TargetMask: mask 0x2 is
                    // kept with TargetMask 0x6 and skipped with 0x4. Includes are filtered the
                    // same way.
                    if ((gmextension.ConfigOptions == null) || (!gmextension.ConfigOptions.ContainsKey(Program.Config)) ||
                        ((gmextension.ConfigOptions[Program.Config] & Program.TargetMask) != 0))
                    {
                        foreach (var ffinclude in gmextension.Includes)
                        {
                            if ((ffinclude.ConfigOptions == null) || (!ffinclude.ConfigOptions.ContainsKey(Program.Config) ||
                                ((ffinclude.ConfigOptions[Program.Config] & Program.TargetMask) != 0)))
                            {
                                string resolvedName;

                                // The resolved name is discarded; only the lookup itself matters
                                // here.
                                if (ffinclude.Init != null && ffinclude.Init != "")
                                {
                                    // just attempt to find the extension functions, the compilation will be done later
                                    GMLCompile.ResolveFunctionName(ffinclude.Init, out resolvedName);
                                }

                                if (ffinclude.Final != null && ffinclude.Final != "")
                                {
                                    GMLCompile.ResolveFunctionName(ffinclude.Final, out resolvedName);
                                }
                            }
                        }
                    }
                }
                // Repeats until a pass leaves Program.ExtensionFunctionsUsed the same length: each
                // pass handles only the entries added since the previous one, so references that
                // appear while includes are loaded are picked up by the next pass.
                int lastCount = 0;
                Dictionary<string, bool> PreprocessedFiles = new();
                while (lastCount != Program.ExtensionFunctionsUsed.Count)
                {
                    int first = lastCount;
                    int count = Program.ExtensionFunctionsUsed.Count;
                    lastCount = Program.ExtensionFunctionsUsed.Count;

                    GMExtension lastExtension = null;
                    GMExtensionInclude lastInclude = null;
                    for (int i = first; i < count; i++)
                    {
                        ExtensionFunctionRef eftu = Program.ExtensionFunctionsUsed[i];
                        // Consecutive references to the same extension and include are grouped; a
                        // file is loaded when the pair changes and, after the loop, for the last
                        // pair. For [A/x, A/x, B/y], A's file loads on reaching B/y and B's
                        // afterwards.
                        if ((eftu.Extension != lastExtension) || (eftu.Include != lastInclude))
                        {
                            if ((lastExtension != null) && (lastInclude != null))
                            {
                                string ffilename = Path.Combine(lastExtension.Folder, lastInclude.Filename);
                                // PreprocessedFiles limits each file to one load across all
                                // passes; a missing file is skipped here without a message.
                                if (File.Exists(ffilename) == true && PreprocessedFiles.ContainsKey(ffilename) == false)
                                {
                                    PreprocessedFiles.Add(ffilename, true);
                                    LoadExtensionInclude(lastExtension, lastInclude);
                                }
                            }
                            lastExtension = eftu.Extension;
                            lastInclude = eftu.Include;
                        }
                    }
                    if ((lastExtension != null) && (lastInclude != null))
                    {
                        string ffilename = Path.Combine(lastExtension.Folder, lastInclude.Filename);
                        if (File.Exists(ffilename) == true && PreprocessedFiles.ContainsKey(ffilename) == false)
                        {
                            PreprocessedFiles.Add(ffilename, true);
                            LoadExtensionInclude(lastExtension, lastInclude);
                        }
                    }
                }
                Program.Out.WriteLine("finished.");

                // Create CodeEntries for the global game scripts
                Program.Out.Write("Global scripts...");
                int hq = 0;
                foreach ((string gscript, string gscriptfname, int gscriptlinenumber) in CompiledScript.globalPragmas)
                {
                    CompiledScript gcode = new(assets, "gml_GlobalScript_" + hq, gscript, Program.DefaultCodeKind, CodeOwnerKind.Function, false, null, gscriptfname, gscriptlinenumber);
                    TCode ch = new();
                    ch.Code = gcode;

                    CompiledCodes.Add(ch);
                    GlobalScriptCodes.Add(ch);
                    hq++;
                }
                Program.Out.WriteLine("finished.");

                // Game-end scripts, named gml_GameEndScript_<n>, are built only when any exist and
                // go to AtGameEndCodes.
                if (CompiledScript.globalScriptPragmas.Count > 0)
                {
                    // Create CodeEntries for the atgameend game scripts
                    Program.Out.Write("AtGameEnd scripts...");
                    hq = 0;
                    foreach ((string gscript, string gscriptfname, int gscriptlinenumber) in CompiledScript.globalScriptPragmas)
                    {
                        CompiledScript gcode = new(assets, "gml_GameEndScript_" + hq, gscript, Program.DefaultCodeKind, CodeOwnerKind.Function, false, null, gscriptfname, gscriptlinenumber);
                        TCode ch = new();
                        ch.Code = gcode;

                        CompiledCodes.Add(ch);
                        AtGameEndCodes.Add(ch);
                        hq++;
                    }
                }
                Program.Out.WriteLine("finished.");

                // build enum meta data
                foreach (var kvp in GMLCompile.ConstantTokenUses)
                {
                    //search for the key in the scripts and give it a global index
                    bool enumFound = false;
                    // For each key of ConstantTokenUses, finds the position of the script with
                    // that exact key in assets.Scripts and writes it into ValueI of every token
                    // recorded for that key; if the key matches the third script, each token gets
                    // 2. Keys matching no script leave their tokens untouched.
                    int scriptIndex = 0;
                    foreach (var script in assets.Scripts)
                    {
                        if (script.Key == kvp.Key)
                        {
                            enumFound = true;
                            break;
                        }
                        scriptIndex++;
                    }
                    if (enumFound)
                    {
                        //give the token list a number
                        foreach (var token in kvp.Value)
                        {
                            token.Value.ValueI = scriptIndex;
                        }
                    }
                }
                Program.Out.WriteLine("collapsing enums.");
                // Enums are collapsed only after those indices are written.
                GMLCompile.CollapseEnums();

                Program.Out.Write("Final Compile...");
                // Compile all code
                int codeIndex = 0;
                int scriptcount = assets.Scripts.Count;
                int vmIndex = 0;
                // CodeIndex advances by one plus the number of sub-functions, VMIndex by one per
                // entry: entries with 2 and 0 sub-functions get CodeIndex 0 and 3 and VMIndex 0
                // and 1. Kinds other than GML and JavaScript get both indices without advancing
                // CodeIndex.
                foreach (TCode ch in CompiledCodes)
                {
                    ch.Code.CodeIndex = codeIndex;
                    ch.Code.VMIndex = vmIndex++;
                    switch (ch.Code.Kind)
                    {
                        case eScriptKind.GML:
                            // GML with no token tree is not compiled but still takes its CodeIndex
                            // slots.
                            if (ch.Code.Token != null)
                            {
                                ch.Code.Token = GMLCompile.TrimExtraCompoundOps(ch.Code.Token);
                                ch.CompileCode(assets, ch.Code);
                            }
                            codeIndex += ch.Code.SubFunctions.Count + 1;
                            break;
                        case eScriptKind.JavaScript:
                            ch.CompileJavaScript(assets, ch.Code);
                            codeIndex += ch.Code.SubFunctions.Count + 1;
                            break;
                        default:
                            break;
                    }
                }

                for (int i = 0; i < scriptcount; i++)
                {
                    KeyValuePair<string, GMScript> gscript = assets.Scripts[i];
                    GMScript script = gscript.Value;

                    // Turns a position in CompiledCodes into that entry's CodeIndex; -1 stays -1.
                    // A script whose entry comes right after one code with 2 sub-functions ends
                    // with CompiledIndex 3.
                    script.CompiledIndex = (script.CompiledIndex < 0) ? -1 : CompiledCodes[script.CompiledIndex].Code.CodeIndex;
                }

                for (int i = scriptcount; i < assets.Scripts.Count; i++)
                {
                    KeyValuePair<string, GMScript> gscript = assets.Scripts[i];
                    GMScript script = gscript.Value;

                    TCode ch = new();
                    ch.Code = script.Code;
                }
                Program.Out.WriteLine("finished.");

                if (!CompiledWithoutErrors()) return false;

            } // end of RemoveDND

            return bStatus;
        }

        /// <summary>
        /// Registers each function declared inside code: a sub-function token with at least one
        /// child is named from its first child, as gml_Script_&lt;name&gt;, or
        /// gml_Script_&lt;name&gt;_&lt;extFuncName&gt; when a suffix is given. The name undefined
        /// is skipped in both forms. The token's Object is stored as metadata, or null when it is
        /// not a FunctionMetadata; a repeated name prints an error and sets ExitCode to 1.
        /// </summary>
        private static void SaveCodeFunctions(CompiledScript code, string extFuncName = null)
        {
            foreach (GMLToken t in code.TokenSubFunctions)
            {
                if (t.Children.Count >= 1)
                {
                    string currentfunction = string.IsNullOrEmpty(extFuncName) ? $"gml_Script_{t.Children[0].Text}" : $"gml_Script_{t.Children[0].Text}_{extFuncName}";
                    bool language_defined = currentfunction == "gml_Script_undefined" || currentfunction == "gml_Script_undefined_" + extFuncName;
                    if (!language_defined)
                    {
                        FunctionMetadata ft = t.Object as FunctionMetadata;
                        if (!ScriptInfos.ContainsKey(currentfunction))
                        {
                            ScriptInfos.Add(currentfunction, ft);
                        }
                        else
                        {
                            Program.Out.WriteLine("Error : duplicate script name found {0}", currentfunction);
                            Program.ExitCode = 1;
                        }
                    }
                }
            }
        }
        #endregion
    }
}
