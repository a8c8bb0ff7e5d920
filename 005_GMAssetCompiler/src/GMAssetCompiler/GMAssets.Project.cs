/*
 * Builds the compiler's asset set from a loaded project and keeps a second index for each asset:
 * the project reference it was built from. FromProject creates one IdReference per resource with
 * RefOf and wraps each resource in its compiler form. It adds every wrapper to the name list and,
 * for some kinds, to the matching reference list. It fills the kinds in a fixed order and finishes
 * by resolving object fixups. The lookup helpers scan a reference list for a reference or for the
 * loaded resource behind one, and return a position rather than the item. The position is also the
 * asset's index in its name list only where both lists were filled in the same order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GMAssetCompiler.GameMaker;
using SolbeTec.Resources;

namespace GMAssetCompiler
{
    public partial class GMAssets
    {
        // The assets by the project reference (003) they were built from.
        public List<KeyValuePair<IdReference, GMObject>> ObjectsByIdRef { get; private set; }
        public List<KeyValuePair<IdReference, GMSprite>> SpritesByIdRef { get; private set; }
        public List<KeyValuePair<IdReference, GMBackground>> BackgroundsByIdRef { get; private set; }
        public List<KeyValuePair<IdReference, GameMaker.GMSequence>> SequencesByIdRef { get; private set; }
        public List<KeyValuePair<IdReference, GMTextureGroup>> TextureGroupsByIdRef { get; private set; }
        public List<KeyValuePair<IdReference, GMObjectProperty>> ObjectPropertyByIdRef { get; private set; }

        /// <summary>
        /// The implementation of the hook InitLists calls. It creates the six reference-keyed lists
        /// empty.
        /// </summary>
        partial void InitProjectLists()
        {
            ObjectsByIdRef = new List<KeyValuePair<IdReference, GMObject>>();
            SpritesByIdRef = new List<KeyValuePair<IdReference, GMSprite>>();
            BackgroundsByIdRef = new List<KeyValuePair<IdReference, GMBackground>>();
            SequencesByIdRef = new List<KeyValuePair<IdReference, GameMaker.GMSequence>>();
            TextureGroupsByIdRef = new List<KeyValuePair<IdReference, GMTextureGroup>>();
            ObjectPropertyByIdRef = new List<KeyValuePair<IdReference, GMObjectProperty>>();
        }

        /// <summary>Position of the entry for this reference, or -1 (also for a null reference).</summary>
        public static int FindIndexByIdRef<T>(IdReference id, IList<KeyValuePair<IdReference, T>> list)
        {
            // A null reference returns -1 before any scan, so callers can pass an unset reference.
            if (id == null)
                return -1;
            for (int i = 0; i < list.Count; i++)
            {
                // A linear scan using IdReference's == operator. The first match wins, so a
                // duplicate key resolves to its lowest position.
                if (list[i].Key == id)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Returns the position, not the item: it is the same lookup as FindIndexByIdRef.
        /// </summary>
        public static int GetByIdRef<T>(IdReference id, IList<KeyValuePair<IdReference, T>> list) => FindIndexByIdRef(id, list);

        /// <summary>Position of the entry built from this resource, or -1 (also for null).</summary>
        public static int FindIndexByIdRef<T>(ResourceBase resource, IList<KeyValuePair<IdReference, T>> list)
        {
            // A null resource returns -1 without scanning.
            if (resource == null)
                return -1;
            for (int i = 0; i < list.Count; i++)
            {
                // Matches on the key's resource field rather than on the key itself, so an entry
                // is found from the loaded resource alone. Entries with a null key are skipped.
                if (list[i].Key != null && list[i].Key.resource == resource)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// These three names are all the same lookup by resource.
        /// </summary>
        public static int FindIndexByRef<T>(ResourceBase resource, IList<KeyValuePair<IdReference, T>> list) => FindIndexByIdRef(resource, list);
        public static int GetItemIndex<T>(ResourceBase resource, IList<KeyValuePair<IdReference, T>> list) => FindIndexByIdRef(resource, list);
        public static int IDGetIndexFromList<T>(ResourceBase resource, IList<KeyValuePair<IdReference, T>> list) => FindIndexByIdRef(resource, list);

        /// <summary>
        /// The compiler's assets of a project 003 loaded: texture and audio groups first, then
        /// sprites, sounds, tile sets, paths, scripts, fonts, timelines, objects, sequences,
        /// curves, shaders, extensions, included files and last the rooms (their instances name
        /// objects), then the object parents and collision events are resolved.
        /// </summary>
        public static GMAssets FromProject(GMProject project)
        {
            // The asset root is the directory of the .yyp file. A relative path is first made
            // absolute against the current directory, so the root is always absolute.
            GMAssets a = new GMAssets(Path.GetDirectoryName(Path.GetFullPath(project.pathToYYP)));
            // Program.Assets points at the new set from this point on, while it is still empty. It
            // is not reset if a later step throws.
            Program.Assets = a;
            // Texture groups go only into the reference list, with no name list. RefOf is called
            // twice, so the key and the wrapper each get their own reference built from the same
            // group.
            foreach (SolbeTec.Resources.GMTextureGroup group in project.TextureGroups)
                a.TextureGroupsByIdRef.Add(new KeyValuePair<IdReference, GMTextureGroup>(RefOf(group), new GMTextureGroup(a, RefOf(group))));
            // Audio groups are kept by name only.
            foreach (SolbeTec.Resources.GMAudioGroup group in project.AudioGroups)
                a.AudioGroups.Add(new KeyValuePair<string, GMAudioGroup>(group.name, new GMAudioGroup(a, RefOf(group))));
            // Drops null entries and the project itself. Every later pass works from this one
            // list, so the order within each kind follows the order this call returns.
            List<ResourceBase> resources = project.GetProjectResources(ContainerSorting.None, true).Where(r => r != null && r != project).ToList();
            // Sprites come first. a.Sprites.Count is the position the sprite is about to take, so
            // the third sprite is built with 2. The reference list is keyed by the sprite's own
            // IdRef.
            foreach (ResourceBase r in resources.Where(r => r is SolbeTec.Resources.GMSprite))
            {
                GMSprite sprite = new GMSprite(a, RefOf(r), a.Sprites.Count);
                a.Sprites.Add(new KeyValuePair<string, GMSprite>(r.name, sprite));
                a.SpritesByIdRef.Add(new KeyValuePair<IdReference, GMSprite>(sprite.IdRef, sprite));
            }
            // One pass files sounds, tile sets, paths, scripts, fonts and timelines. Resources of
            // any other kind match no case and are skipped here.
            foreach (ResourceBase r in resources)
            {
                IdReference id = RefOf(r);
                switch (r)
                {
                    case SolbeTec.Resources.GMSound:
                        a.Sounds.Add(new KeyValuePair<string, GMSound>(r.name, new GMSound(a, id)));
                        break;
                    // Tile sets become GMBackground entries and go into both the name list and the
                    // reference list, keyed by the reference made above.
                    case SolbeTec.Resources.GMTileSet:
                        GMBackground tileset = new GMBackground(a, id);
                        a.Backgrounds.Add(new KeyValuePair<string, GMBackground>(r.name, tileset));
                        a.BackgroundsByIdRef.Add(new KeyValuePair<IdReference, GMBackground>(id, tileset));
                        break;
                    case SolbeTec.Resources.GMPath:
                        a.Paths.Add(new KeyValuePair<string, GMPath>(r.name, new GMPath(a, id)));
                        break;
                    case SolbeTec.Resources.GMScript:
                        a.Scripts.Add(new KeyValuePair<string, GMScript>(r.name, new GMScript(a, id)));
                        break;
                    case SolbeTec.Resources.GMFont:
                        a.Fonts.Add(new KeyValuePair<string, GMFont>(r.name, new GMFont(a, id)));
                        break;
                    case SolbeTec.Resources.GMTimeline:
                        a.TimeLines.Add(new KeyValuePair<string, GMTimeLine>(r.name, new GMTimeLine(a, id)));
                        break;
                }
            }
            // Objects are built after the kinds above and before sequences and rooms. The object's
            // Name is copied from the resource name.
            foreach (ResourceBase r in resources.Where(r => r is SolbeTec.Resources.GMObject))
            {
                GMObject o = new GMObject(a, RefOf(r));
                o.Name = r.name;
                a.Objects.Add(new KeyValuePair<string, GMObject>(r.name, o));
                a.ObjectsByIdRef.Add(new KeyValuePair<IdReference, GMObject>(o.IdRef, o));
            }
            // A second pass for sequences, animation curves, shaders and extensions. The sequence
            // and curve wrappers are given the loaded resource itself rather than a reference.
            foreach (ResourceBase r in resources)
            {
                IdReference id = RefOf(r);
                switch (r)
                {
                    case SolbeTec.Resources.GMSequence sequence:
                        GameMaker.GMSequence compiled = new GameMaker.GMSequence(a, sequence);
                        a.Sequences.Add(new KeyValuePair<string, GameMaker.GMSequence>(r.name, compiled));
                        // Keys on the sequence's own IdRef, and falls back to the reference made
                        // in this pass when that is null.
                        a.SequencesByIdRef.Add(new KeyValuePair<IdReference, GameMaker.GMSequence>(compiled.IdRef ?? id, compiled));
                        break;
                    case SolbeTec.Resources.GMAnimCurve curve:
                        a.AnimCurves.Add(new KeyValuePair<string, GMAnimationCurve>(r.name, new GMAnimationCurve(a, curve)));
                        break;
                    case SolbeTec.Resources.GMShader:
                        a.Shaders.Add(new KeyValuePair<string, GMShader>(r.name, new GMShader(a, id)));
                        break;
                    case SolbeTec.Resources.GMExtension:
                        a.Extensions.Add(new GMExtension(a, id));
                        break;
                }
            }
            // Included files come from project.IncludedFiles, not from the resource list.
            foreach (GMIncludedFile file in project.IncludedFiles)
                a.DataFiles.Add(new KeyValuePair<string, GMDataFile>(file.name, new GMDataFile(a, RefOf(file))));
            // Rooms named in RoomOrder are added first, so their positions follow that order.
            foreach (ResourceBase r in project.RoomOrder)
                a.Rooms.Add(new KeyValuePair<string, GMRoom>(r.name, new GMRoom(a, RefOf(r))));
            // Rooms missing from RoomOrder are appended afterwards in resource order. With
            // RoomOrder [B] and resources [A, B], Rooms is [B, A]. The cast is sound because the
            // filter has already matched GMRoom.
            foreach (ResourceBase r in resources.Where(r => r is SolbeTec.Resources.GMRoom && !project.RoomOrder.Contains((SolbeTec.Resources.GMRoom)r)))
                a.Rooms.Add(new KeyValuePair<string, GMRoom>(r.name, new GMRoom(a, RefOf(r))));
            // Runs last, once every object and room wrapper exists in the lists.
            GMObject.ProcessFixups(a);
            return a;
        }

        /// <summary>A reference to a loaded resource.</summary>
        public static IdReference RefOf(ResourceBase resource)
        {
            // A null resource gives a null reference, and the lookups above treat that as not
            // found.
            if (resource == null)
                return null;
            // Builds the reference from the resource name with an empty second argument. It then
            // calls at once the setter the reference hands out, passing the resource, so the
            // reference is complete before it is returned.
            IdReference reference = IdReference.ConstructForFastSerialisation(resource.name, "");
            reference.GetFastSerialisationSetter()(resource);
            return reference;
        }
    }
}
