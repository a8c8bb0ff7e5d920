/*
 * Builds the compiler's view of a room from its project resource. The constructor takes the room's
 * name, derives the path of its .yy file, loads the creation code if its file exists, and converts
 * each layer through ReadLayerFromResource. ReadLayerFromJSON does the same conversion from a
 * parsed JSON dictionary. Both readers take layer ids from one per-room counter, so ids follow the
 * order in which layers are read. CheckForDuplicateLayers then prunes same-named layers from the
 * finished list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SolbeTec.Resources;

namespace GMAssetCompiler
{
    /// <summary>
    /// A room as the compiler sees it: its creation code, layers and the instances they place.
    /// Instance and tile ids run on across all rooms.
    /// </summary>
    public sealed class GMRoom : GMResource
    {
        /// <summary>
        /// Static, so every GMRoom shares these counters rather than restarting them per room.
        /// </summary>
        public static int CurrentInstanceID = 100000;
        public static int CurrentTileID = 10000000;

        public string Code { get; set; }
        public eScriptKind CodeKind { get; set; }
        public int CompiledIndex { get; set; }
        public string SourceFileName { get; set; }
        public List<GMInstance> Instances { get; private set; } = new List<GMInstance>();
        public List<GMLayerBase> Layers { get; private set; } = new List<GMLayerBase>();

        /// <summary>
        /// Starts at 0 for each room and rises by one per layer read by either reader, so the first
        /// layer read gets 0, the next 1, and so on.
        /// </summary>
        private int nextLayerId;

        public GMRoom(GMAssets _a, IdReference _id)
        {
            IdRef = _id;
            CompiledIndex = -1;
            CodeKind = Program.DefaultCodeKind;
            // The resource must be a SolbeTec room; otherwise the `as` cast gives null and reading
            // its name throws.
            SolbeTec.Resources.GMRoom room = _id.resource as SolbeTec.Resources.GMRoom;
            Name = room.name;
            // With ProjectDir "P" and Name "rmStart" this gives P/rooms/rmStart/rmStart.yy, and
            // GetRoomDirectory later returns P/rooms/rmStart.
            SourceFileName = Path.Combine(_a.ProjectDir, "rooms", Name, Name + ".yy");
            if (!string.IsNullOrEmpty(room.creationCodeFile))
            {
                // The creation code path is taken relative to the project folder after its slashes
                // are corrected; if the file is missing, Code stays null without a message.
                string codeFile = Path.Combine(_a.ProjectDir, _a.CorrectFileSlashes(room.creationCodeFile));
                if (File.Exists(codeFile))
                    Code = File.ReadAllText(codeFile);
            }
            // Layers keep the resource's order, and that order also decides their ids.
            foreach (GMRLayer layer in room.layers)
                Layers.Add(ReadLayerFromResource(_a, layer));
        }

        /// <summary>A layer of the room (or a sub-layer) from its project (003) form.</summary>
        public GMLayerBase ReadLayerFromResource(GMAssets _a, GMRLayer _layer)
        {
            // The id is taken before the type is known, so folder layers and unrecognised types
            // use up an id too.
            int _id = nextLayerId++;
            GMLayerBase result;
            // Matches on the runtime type's simple name, so any type not listed, including a
            // subclass with another name, becomes a GMFolderLayer.
            switch (_layer.GetType().Name)
            {
                case "GMRInstanceLayer":
                    GMInstanceLayer instances = new GMInstanceLayer(_layer.name, _id, this);
                    // Instance layers get the room as well and return here, skipping the shared
                    // ReadFromResource call below.
                    instances.ReadFromResource(_layer, _a, this);
                    return instances;
                case "GMRAssetLayer":
                    result = new GMAssetLayer(_layer.name, _id, this);
                    break;
                case "GMRBackgroundLayer":
                    result = new GMBackgroundLayer(_layer.name, _id, this);
                    break;
                case "GMRTileLayer":
                    result = new GMTileLayer(_layer.name, _id, this);
                    break;
                case "GMREffectLayer":
                    result = new GMEffectLayer(_layer.name, _id, this);
                    break;
                default:
                    result = new GMFolderLayer(_layer.name, _id, this);
                    break;
            }
            result.ReadFromResource(_layer, _a);
            return result;
        }

        /// <summary>A layer of the room (or a sub-layer) from its JSON form, by its "modelName".</summary>
        public GMLayerBase ReadLayerFromJSON(GMAssets _a, Dictionary<string, object> _layer)
        {
            // A missing "name" gives an empty name, and a missing "modelName" falls through to a
            // folder layer.
            string name = _layer.TryGetValue("name", out object n) ? Convert.ToString(n) : "";
            string model = _layer.TryGetValue("modelName", out object m) ? Convert.ToString(m) : "";
            int _id = nextLayerId++;
            GMLayerBase result;
            switch (model)
            {
                case "GMRInstanceLayer":
                    result = new GMInstanceLayer(name, _id, this);
                    ((GMInstanceLayer)result).ReadFromJSON(_layer, _a, this);
                    return result;
                case "GMRAssetLayer":
                    result = new GMAssetLayer(name, _id, this);
                    break;
                case "GMRBackgroundLayer":
                    result = new GMBackgroundLayer(name, _id, this);
                    break;
                case "GMRTileLayer":
                    result = new GMTileLayer(name, _id, this);
                    break;
                case "GMREffectLayer":
                    result = new GMEffectLayer(name, _id, this);
                    break;
                default:
                    result = new GMFolderLayer(name, _id, this);
                    break;
            }
            result.ReadFromJSON(_layer, _a);
            return result;
        }

        /// <summary>The folder of the room's file, where instance creation code files sit.</summary>
        public string GetRoomDirectory()
        {
            return Path.GetDirectoryName(SourceFileName);
        }

        /// <summary>Keeps the first of layers that share a name and drops the others.</summary>
        public static void CheckForDuplicateLayers(GMRoom _room)
        {
            HashSet<string> seen = new HashSet<string>();
            // Only the room's top-level Layers list is checked.
            for (int i = 0; i < _room.Layers.Count; i++)
            {
                // Null and unnamed layers are never treated as duplicates, so several can stay.
                if (_room.Layers[i] == null || string.IsNullOrEmpty(_room.Layers[i].Name))
                    continue;
                if (!seen.Add(_room.Layers[i].Name))
                {
                    Program.Out.WriteLine("Warning : room {0} has two layers named {1}; the second is dropped", _room.Name, _room.Layers[i].Name);
                    // The decrement keeps i on the layer that slides into the removed slot; with
                    // names A, B, A the third is removed and the loop ends.
                    _room.Layers.RemoveAt(i--);
                }
            }
        }
    }
}
