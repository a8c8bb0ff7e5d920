/*
 * Keeps the compiler's asset lists and runs two passes over them before writing. The name-keyed
 * lists hold the project's assets in order, and an asset's index is its position in its list. The
 * Guid-keyed lists hold the same kinds of asset for the JSON project form. InitLists creates every
 * list empty and then calls InitProjectLists, so the lists keyed by project reference are created
 * in the same step. PrepareForWriting numbers the sprites by position and then hands the whole set
 * to sequence index assignment. RemoveDeadCode strips object events that do not begin with a code
 * action.
 */
using System;
using System.Collections.Generic;
using App.Tree;
using GMAssetCompiler.GameMaker;

namespace GMAssetCompiler
{
    public partial class GMAssets
    {
        // Assets by name, in project order; a pass may set an entry's value to null to drop it
        // while keeping the positions (the index of an asset is its position).
        public List<KeyValuePair<string, GMObject>> Objects { get; private set; }
        public List<KeyValuePair<string, GMSprite>> Sprites { get; private set; }
        public List<KeyValuePair<string, GMSound>> Sounds { get; private set; }
        public List<KeyValuePair<string, GMBackground>> Backgrounds { get; private set; }
        public List<KeyValuePair<string, GMPath>> Paths { get; private set; }
        public List<KeyValuePair<string, GMScript>> Scripts { get; private set; }
        public List<KeyValuePair<string, GMFont>> Fonts { get; private set; }
        public List<KeyValuePair<string, GMTimeLine>> TimeLines { get; private set; }
        public List<KeyValuePair<string, GMShader>> Shaders { get; private set; }
        public List<KeyValuePair<string, GMRoom>> Rooms { get; private set; }
        public List<KeyValuePair<string, GMAudioGroup>> AudioGroups { get; private set; }
        public List<KeyValuePair<string, GMSequence>> Sequences { get; private set; }
        public List<KeyValuePair<string, GMAnimationCurve>> AnimCurves { get; private set; }
        public List<KeyValuePair<string, GMDataFile>> DataFiles { get; private set; }
        /// <summary>
        /// Extensions and Triggers are plain lists with no name attached, so they are found by
        /// position or by scanning.
        /// </summary>
        public List<GMExtension> Extensions { get; private set; }
        public List<MomentEntry> Triggers { get; private set; }

        // The same assets by id, for the JSON project form.
        public List<KeyValuePair<Guid, GMObject>> ObjectsById { get; private set; }
        public List<KeyValuePair<Guid, GMSprite>> SpritesById { get; private set; }
        public List<KeyValuePair<Guid, GMBackground>> BackgroundsById { get; private set; }
        public List<KeyValuePair<Guid, GMRoom>> RoomsById { get; private set; }
        public List<KeyValuePair<Guid, GMSequence>> SequencesById { get; private set; }
        public List<KeyValuePair<Guid, GMTextureGroup>> TextureGroupsById { get; private set; }
        public List<KeyValuePair<Guid, GMObjectProperty>> ObjectPropertyById { get; private set; }

        /// <summary>
        /// Every list property is null until this runs, so it has to run before any pass adds to or
        /// reads a list.
        /// </summary>
        partial void InitLists()
        {
            Objects = new List<KeyValuePair<string, GMObject>>();
            Sprites = new List<KeyValuePair<string, GMSprite>>();
            Sounds = new List<KeyValuePair<string, GMSound>>();
            Backgrounds = new List<KeyValuePair<string, GMBackground>>();
            Paths = new List<KeyValuePair<string, GMPath>>();
            Scripts = new List<KeyValuePair<string, GMScript>>();
            Fonts = new List<KeyValuePair<string, GMFont>>();
            TimeLines = new List<KeyValuePair<string, GMTimeLine>>();
            Shaders = new List<KeyValuePair<string, GMShader>>();
            Rooms = new List<KeyValuePair<string, GMRoom>>();
            AudioGroups = new List<KeyValuePair<string, GMAudioGroup>>();
            Sequences = new List<KeyValuePair<string, GMSequence>>();
            AnimCurves = new List<KeyValuePair<string, GMAnimationCurve>>();
            DataFiles = new List<KeyValuePair<string, GMDataFile>>();
            Extensions = new List<GMExtension>();
            Triggers = new List<MomentEntry>();
            ObjectsById = new List<KeyValuePair<Guid, GMObject>>();
            SpritesById = new List<KeyValuePair<Guid, GMSprite>>();
            BackgroundsById = new List<KeyValuePair<Guid, GMBackground>>();
            RoomsById = new List<KeyValuePair<Guid, GMRoom>>();
            SequencesById = new List<KeyValuePair<Guid, GMSequence>>();
            TextureGroupsById = new List<KeyValuePair<Guid, GMTextureGroup>>();
            ObjectPropertyById = new List<KeyValuePair<Guid, GMObjectProperty>>();
            // Runs last, after the name and Guid lists exist, so one call leaves every list in the
            // set ready.
            InitProjectLists();
        }

        /// <summary>
        /// The partial hook that creates the lists keyed by project reference.
        /// </summary>
        partial void InitProjectLists();

        /// <summary>
        /// Readies the assets for writing: each sprite's number is its position, and room
        /// sequence placements get the index of the sequence they name.
        /// </summary>
        public void PrepareForWriting()
        {
            // A dropped (null) entry still takes up its position. For [a, null, c], c gets Index
            // 2, so the numbers stay equal to the list positions.
            for (int i = 0; i < Sprites.Count; i++)
            {
                if (Sprites[i].Value != null)
                    Sprites[i].Value.Index = i;
            }
            // Runs after the sprites are numbered and is given the whole asset set.
            GMSequenceGraphic.AssignMissingSequenceIndexes(this);
        }

        /// <summary>
        /// Drops the drag-and-drop events, which this compiler cannot turn into code: every
        /// object event whose first action is not a code action is removed.
        /// </summary>
        public void RemoveDeadCode()
        {
            // Null (dropped) objects and objects with no event lists are skipped.
            foreach (KeyValuePair<string, GMObject> o in Objects)
            {
                if (o.Value == null || o.Value.Events == null)
                    continue;
                foreach (IList<SubTypeAndEvent> events in o.Value.Events)
                {
                    // Walks backwards so that RemoveAt only shifts entries already visited.
                    // Removing index 3 of 5 leaves indices 0 to 2 unchanged.
                    for (int i = events.Count - 1; i >= 0; i--)
                    {
                        GMEvent ev = events[i].Event;
                        // A null event is kept. An event with no actions is removed, and the Count
                        // test short-circuits so Actions[0] is only read when there is at least
                        // one action.
                        if (ev != null && (ev.Actions.Count == 0 || ev.Actions[0].Kind != eAction.Code))
                            events.RemoveAt(i);
                    }
                }
            }
        }
    }
}
