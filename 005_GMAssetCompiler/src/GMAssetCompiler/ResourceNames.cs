/*
 * Adds extension members so the asset classes can read project-model (003) data under the names
 * they expect: reference names and projects, decoded tile maps, flattened tile animation frames
 * and extension file dates. ObjectPhysicsFields reads an object's physics settings straight from
 * its .yy file, parses that file once per object, and falls back to fixed defaults for missing
 * keys.
 */
using SolbeTec.Resources;
using SolbeTec.Resources.Compression.RLE;

namespace GMAssetCompiler
{
    /// <summary>
    /// The older names the compiler's asset classes use for the project model (003): a
    /// reference's name and project, and the path of a project's file.
    /// </summary>
    internal static class ResourceNames
    {
        extension(IdReference reference)
        {
            // A reference with no resolved resource falls back to the name recorded when it was
            // loaded.
            public string name => reference.resource != null ? reference.resource.name : reference.loadedName;

            public GMProject project => reference.resource?.project;
        }

        extension(TileMap map)
        {
            /// <summary>The tiles as [x, y].</summary>
            public uint[,] Tiles => UintArrayRunLengthDecoder.DecodeToUintArray2D("tile map", map.TileCompressedData, map.Width, map.Height, TileMap.MaxSize, TileMap.MaxSize);
        }

        extension(TileAnimation animation)
        {
            /// <summary>The frames of every tile, tile by tile.</summary>
            public System.Collections.Generic.IEnumerable<uint> FrameData
            {
                get
                {
                    // Tile-major order: with 2 tiles of 3 frames, the sequence is tile 0 frames 0
                    // to 2, then tile 1 frames 0 to 2. The iterator reads the animation again on
                    // each enumeration.
                    for (int tile = 0; tile < animation.FrameData_TileCount; tile++)
                        for (int frame = 0; frame < animation.FrameData_FrameCount; frame++)
                            yield return animation[tile, frame];
                }
            }
        }

        extension(SolbeTec.Resources.GMExtension extension)
        {
            /// <summary>When the extension's file was last written.</summary>
            public System.DateTime date
            {
                get
                {
                    string yyp = extension.project?.pathToYYP;
                    string file = yyp == null ? null : System.IO.Path.Combine(System.IO.Path.GetDirectoryName(yyp), "extensions", extension.name, extension.name + ".yy");
                    // Without a project path or an existing .yy file, the current time is
                    // returned, so the value differs from run to run.
                    return file != null && System.IO.File.Exists(file) ? System.IO.File.GetLastWriteTime(file) : System.DateTime.Now;
                }
            }
        }

        extension(ProjectInfo)
        {
            public static string GetProjectPath(GMProject project) => project?.pathToYYP;
        }
    }
}

namespace GMAssetCompiler
{
    /// <summary>
    /// The physics settings of an object, which the project model (003) does not keep: they are
    /// read from the object's own file (objects/NAME/NAME.yy beside the project file).
    /// </summary>
    internal static class ObjectPhysicsFields
    {
        /// <summary>
        /// Caches the parsed file per object instance, and an entry lives as long as that object.
        /// The null that Load returns for a missing file is cached too, so the file is not looked
        /// for again.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<SolbeTec.Resources.GMObject, Newtonsoft.Json.Linq.JObject> files = new();

        private static Newtonsoft.Json.Linq.JToken Field(SolbeTec.Resources.GMObject o, string key)
        {
            Newtonsoft.Json.Linq.JObject json = files.GetValue(o, Load);
            return json?[key];
        }

        private static Newtonsoft.Json.Linq.JObject Load(SolbeTec.Resources.GMObject o)
        {
            string yyp = o.project?.pathToYYP;
            if (string.IsNullOrEmpty(yyp))
                return null;
            string file = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(yyp), "objects", o.name, o.name + ".yy");
            if (!System.IO.File.Exists(file))
                return null;
            // Comments in the .yy file are skipped. Malformed JSON throws out of whichever
            // property first asked for a field.
            return Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(file), new Newtonsoft.Json.Linq.JsonLoadSettings { CommentHandling = Newtonsoft.Json.Linq.CommentHandling.Ignore });
        }

        private static T Value<T>(SolbeTec.Resources.GMObject o, string key, T otherwise)
        {
            Newtonsoft.Json.Linq.JToken token = Field(o, key);
            // A missing key or a JSON null yields the caller's default, so an object without
            // physicsDensity reads 0.5. Other values go through ToObject conversion.
            return token == null || token.Type == Newtonsoft.Json.Linq.JTokenType.Null ? otherwise : token.ToObject<T>();
        }

        extension(SolbeTec.Resources.GMObject o)
        {
            public bool physicsObject => Value(o, "physicsObject", false);
            public bool physicsSensor => Value(o, "physicsSensor", false);
            public int physicsShape => Value(o, "physicsShape", 1);
            public float physicsDensity => Value(o, "physicsDensity", 0.5f);
            public float physicsRestitution => Value(o, "physicsRestitution", 0.1f);
            public int physicsGroup => Value(o, "physicsGroup", 1);
            public float physicsLinearDamping => Value(o, "physicsLinearDamping", 0.1f);
            public float physicsAngularDamping => Value(o, "physicsAngularDamping", 0.1f);
            public float physicsFriction => Value(o, "physicsFriction", 0.2f);
            public bool physicsStartAwake => Value(o, "physicsStartAwake", true);
            public bool physicsKinematic => Value(o, "physicsKinematic", false);

            public System.Collections.Generic.List<SolbeTec.Resources.Point> physicsShapePoints
            {
                get
                {
                    System.Collections.Generic.List<SolbeTec.Resources.Point> points = new();
                    // A new list is built on each read. When the key is absent or is not an array,
                    // the list is empty.
                    if (Field(o, "physicsShapePoints") is Newtonsoft.Json.Linq.JArray list)
                    {
                        foreach (Newtonsoft.Json.Linq.JToken p in list)
                            points.Add(new SolbeTec.Resources.Point((float)p["x"], (float)p["y"]));
                    }
                    return points;
                }
            }
        }
    }
}
