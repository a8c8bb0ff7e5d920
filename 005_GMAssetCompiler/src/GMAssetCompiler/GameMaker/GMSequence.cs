using App.Compiler.Options;
using CurveHandles;
using SolbeTec.Resources;
using PlaybackMode = SolbeTec.Resources.eSequencePlayback;
using eGMAnimSpeedType = SolbeTec.Resources.eAnimSpeedType;
using Nintendo3DSAndUapTargets;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GMAssetCompiler.GameMaker
{
  /// <summary>
  /// Represents a compiled sequence.
  /// </summary>
  public sealed class GMSequence : GMResource
  {
    /// <summary>
    /// The message events of this sequence.
    /// </summary>
    public KeyframeStore<MessageEventKeyframe> events { get; set; }

    /// <summary>
    /// The moment events of this sequence.
    /// </summary>
    public KeyframeStore<MomentsEventKeyframe> moments { get; set; }

    /// <summary>
    ///  The <see cref="GMBaseTrack"/>s describing what each animated object is doing while playing this sequence.
    /// </summary>
    public List<GMBaseTrack> Tracks { get; set; }

    /// <summary>
    /// The playback behaviour of this sequence; whether it loops or not.
    /// </summary>
    public PlaybackMode playback { get; set; }

    /// <summary>
    /// The speed with which this animation plays.
    /// </summary>
    public float playbackSpeed { get; set; }

    /// <summary>
    /// The speed unit that <see cref="playbackSpeed"/> is defined in.
    /// </summary>
    public eGMAnimSpeedType playbackSpeedType { get; set; }

    /// <summary>
    /// The sprite GUID.
    /// </summary>
    public Guid SpriteId { get; set; }

    /// <summary>
    /// The volume at which this sequence is played.
    /// </summary>
    public float volume { get; set; }

    /// <summary>
    /// The starting position of the playback head in frames.
    /// </summary>
    public float headPosition { get; set; }

    /// <summary>
    /// The length of this animation in frames.
    /// </summary>
    public float length { get; set; }

    /// <summary>
    /// The x-position of the origin for the sequence.
    /// </summary>
    public int xorigin { get; set; }

    /// <summary>
    /// The y-position of the origin for the sequence.
    /// </summary>
    public int yorigin { get; set; }

    /// <summary>
    /// The names of the functions that correspond to the events of the sequence, by event type.
    /// </summary>
    public Dictionary<int, string> EventFunctions;

    /// <summary>
    /// The file the sequence was loaded from.
    /// </summary>
    public string SourceFileName { get; set; }

    /// <summary>
    /// The names of the events present in a sequence.
    /// </summary>
    private readonly string[] eventNames = new string[]
    { "Create", "Destroy", "Clean Up", "Step", "Begin Step", "End Step", "Async Event"};
    /// <summary>
    /// Indexed in parallel with eventNames, so the two arrays must keep the same length and order.
    /// </summary>
    private readonly string[] eventConstants = new string[]
    { "event_create", "event_destroy", "event_clean_up", "event_step", "event_step_begin", "event_step_end", "event_async_system"};

    #region Constructors

    /// <summary>
    /// Loads a project sequence.
    /// </summary>
    /// <param name="_assets">The assets to load the asset into for registration.</param>
    /// <param name="_sequence">The <see cref="SolbeTec.Resources.GMSequence"/> to load from.</param>
    public GMSequence(GMAssets _assets, SolbeTec.Resources.GMSequence _sequence)
    {
      // some (potential) default's to play nice
      this.length = 60;

      // These defaults hold only when the source leaves them unset; InitFromResource overwrites
      // them afterwards.
      this.playbackSpeed = 30;

      this.playback = PlaybackMode.Once;

      this.Tracks = new List<GMBaseTrack>();

      this.events = new KeyframeStore<MessageEventKeyframe>();
      this.moments = new KeyframeStore<MomentsEventKeyframe>();

      this.xorigin = 0;
      this.yorigin = 0;

      this.EventFunctions = new Dictionary<int, string>();

      InitFromResource(_assets, _sequence);
    }

    /// <summary>
    /// This constructor only sets defaults and the file name; nothing in it reads the dictionary,
    /// so every other field keeps its default.
    /// </summary>
    public GMSequence(GMAssets _a, string _filename, Dictionary<string, object> _sequence)
    {
      this.SourceFileName = _filename;

      // some (potential) default's to play nice
      this.length = 60;

      this.playbackSpeed = 30;

      this.playback = PlaybackMode.Once;

      this.Tracks = new List<GMBaseTrack>();

      this.events = new KeyframeStore<MessageEventKeyframe>();
      this.moments = new KeyframeStore<MomentsEventKeyframe>();

      this.xorigin = 0;
      this.yorigin = 0;

      this.EventFunctions = new Dictionary<int, string>();
    }

    public void InitFromResource(GMAssets assets, SolbeTec.Resources.GMSequence sequence)
    {
      this.IdRef = sequence.id;
      this.Name = sequence.name;

      this.playback = sequence.playback;
      this.playbackSpeed = sequence.playbackSpeed;
      this.playbackSpeedType = sequence.playbackSpeedType;
      this.volume = sequence.volume;
      this.headPosition = sequence.headPosition;
      this.length = sequence.length;

      // Convert the events.
      if (sequence.events != null && sequence.events.Keyframes != null)
      {
        // The message event list is reused as is rather than copied, unlike moments below.
        this.events = GMBaseTrack.ConvertKeyframes<SolbeTec.Resources.MessageEventKeyframe, MessageEventKeyframe>(sequence.events, messageKeyframe => new MessageEventKeyframe()
        {
          Events = messageKeyframe.Events
        });
      }

      // Convert the moments.
      if (sequence.moments != null && sequence.moments.Keyframes != null)
      {
        // ToList makes a separate list, so changes to the compiled moments never reach the project
        // resource.
        this.moments = GMBaseTrack.ConvertKeyframes<SolbeTec.Resources.MomentsEventKeyframe, MomentsEventKeyframe>(sequence.moments, momentsKeyframe => new MomentsEventKeyframe()
        {
          Events = momentsKeyframe.Events.ToResourceList()
        });
      }

      foreach (SolbeTec.Resources.GMBaseTrack GMTRACK in sequence.tracks)
      {
        #region Per-Type Track Conversions.
        Type TRACKTYPE = GMTRACK.GetType();
        // Now, instantiate and set the current values.
        object OTRACK = GMBaseTrack.TrackTypes[TRACKTYPE].GetConstructor(new Type[] { typeof(GMAssets), TRACKTYPE }).Invoke(new object[] { assets, GMTRACK });
        this.Tracks.Add((OTRACK as GMBaseTrack));
        #endregion
      }

      this.xorigin = sequence.xorigin;
      this.yorigin = sequence.yorigin;

      // A copy, so later edits to the compiled map leave the project resource untouched.
      this.EventFunctions = new Dictionary<int, string>(sequence.eventToFunction);
    }

    /// <summary>
    /// Linking is a separate pass, apparently so that tracks can refer to assets compiled after
    /// this sequence.
    /// </summary>
    public void LinkTracks(GMAssets assets)
    {
      foreach (GMBaseTrack track in this.Tracks) track.Link(assets);
    }

    /// <summary>
    /// Links the tracks of every sequence.
    /// </summary>
    /// <param name="assets"></param>
    public static void LinkAllSequences(GMAssets assets)
    {
      foreach (KeyValuePair<string, GMSequence> keyValuePair in assets.Sequences)
        keyValuePair.Value.LinkTracks(assets);
    }
    #endregion

    #region Writing to Streams

    /// <summary>
    /// Writes the sequence to the stream.
    /// </summary>
    public override void WriteToStream(GMAssets _a, System.IO.Stream _s, IFF _iff)
    {
      _iff.WriteString(_s, this.Name);

      BinaryIO.WriteInt(_s, (int)this.playback); // Int - play type 
      BinaryIO.WriteFloat(_s, this.playbackSpeed); // float - Playback speed
      BinaryIO.WriteInt(_s, (int)this.playbackSpeedType); // int - Playspeed unit type
      BinaryIO.WriteFloat(_s, this.length); // float - length in frames.
      BinaryIO.WriteInt(_s, this.xorigin); // int - xorigin
      BinaryIO.WriteInt(_s, this.yorigin); // int - y origin			
      BinaryIO.WriteFloat(_s, this.volume); // float volume

      #region messageEventKeyframeStore
      KeyframeStoreSerializer.Write<MessageEventKeyframe>(null, _a, _s, _iff, this.events, null);
      #endregion
      #region Tracks
      BinaryIO.WriteInt(_s, Tracks.Count);
      for (int i = 0; i < Tracks.Count; i++)
      {
        Tracks[i].WriteToStream(_a, _s, _iff);
      }
      #endregion
      #region sequenceEvents
      // The count includes entries with an empty function name, because each of them still writes
      // a record in the else branch below.
      BinaryIO.WriteInt(_s, this.EventFunctions.Count);
      foreach (KeyValuePair<int, string> function in this.EventFunctions)
      {
        if (function.Value.Length > 0)
        {
          BinaryIO.WriteInt(_s, function.Key); // event Type

          string scriptName = null;
          bool found = false;
          Dictionary<string, FunctionMetadata> scripts = WADSaver<GML2VM>.ScriptInfos;
          // If the VM build registered no scripts, the C++ build's script table is used for the
          // lookup.
          if (scripts.Count == 0)
            scripts = WADSaver<GML2CPP>.ScriptInfos;
          // Script names carry the gml_Script_ prefix, so "onCreate" is looked up as
          // "gml_Script_onCreate".
          string candidate = string.Format("gml_Script_{0}", function.Value);
          if (scripts.ContainsKey(candidate))
          {
            scriptName = candidate;
            found = true;
          }
          if (!found)
          {
            // The range check keeps eventNames from being indexed out of bounds for event types it
            // has no name for.
            if (function.Key < eventNames.Length && function.Key >= 0)
              Program.WriteWarning("Function \"{0}\" not found for event \"{1}\" - on Sequence: \"{2}\"", Name, new object[] { function.Value, eventNames[function.Key], Name });
            else
              Program.WriteWarning("Function \"{0}\" not found for unknown event - on Sequence: \"{1}\"", Name, new object[] { function.Value, Name });
          }

          // A name that was not found is still written, without the prefix, so the output keeps
          // one record per entry.
          _iff.WriteString(_s, scriptName ?? function.Value); // name
        }
        else // there is no function at all, just write an empty string.
        {
          BinaryIO.WriteInt(_s, function.Key); // event Type
          _iff.WriteString(_s, ""); // name
        }
      }
      #endregion
      #region momentsEventKeyframeStore
      // Moments are written after the event functions and, unlike the message events, get this
      // sequence as their owner.
      KeyframeStoreSerializer.Write<MomentsEventKeyframe>(null, _a, _s, _iff, this.moments, this);
      #endregion
    }

    #endregion

    #region JSON Methods
    public override void ToJSON(GMAssets _a, TextWriter _s)
    {
      _s.WriteLine("\t\t\tpName: \"{0}\",", Name);
      _s.WriteLine("\t\t\tplayback: {0},", (int)this.playback);
      _s.WriteLine("\t\t\tplaybackSpeed: {0},", this.playbackSpeed);
      _s.WriteLine("\t\t\tplaybackSpeedType: {0},", (int)this.playbackSpeedType);
      _s.WriteLine("\t\t\tlength: {0},", this.length);
      _s.WriteLine("\t\t\txorigin: {0},", this.xorigin);
      _s.WriteLine("\t\t\tyorigin: {0},", this.yorigin);
      _s.WriteLine("\t\t\tvolume: {0},", this.volume);
      KeyframeStoreSerializer.WriteJSON<MessageEventKeyframe>(null, _a, _s, this.events, "keyframeStore", null);
      _s.WriteLine(",");
      _s.WriteLine("\t\t\ttracks: [");

      List<GMBaseTrack> tracks = this.Tracks;
      for (int i = 0; i < tracks.Count; i++)
      {
        if (i > 0)
          _s.WriteLine("\t\t\t\t,");
        _s.WriteLine("\t\t\t\t{");
        tracks[i].ToJSON(_a, _s);
        _s.WriteLine("\t\t\t\t}");
      }
      _s.WriteLine("\t\t\t],");
      _s.WriteLine("\t\tsequenceEvents: [");
      {
        int n = 0;
        foreach (var KVP in this.EventFunctions)
        {
          if (KVP.Value.Length <= 0)
            continue;
          // Counts only written entries, so skipped empty names never leave a stray comma.
          if (n++ > 0)
            _s.WriteLine("\t\t\t,");
          _s.WriteLine("\t\t\t{");
          _s.WriteLine("\t\t\t\tseqEventType:{0},", KVP.Key);
          _s.WriteLine("\t\t\t\tseqEventFunction:gml_Script_{0}", KVP.Value);

          bool foundit = false;
          foreach (var funcName2 in WADSaver<GML2VM>.ScriptInfos)
          {
            // This is a suffix match against the VM table only, so a script whose name merely ends
            // with the same text also counts as found.
            if (funcName2.Key.EndsWith(KVP.Value))
            {
              foundit = true;
              break;
            }
          }
          if (!foundit)
          {
            if (KVP.Key < eventNames.Length && KVP.Key >= 0)
              Program.WriteWarning("Function \"{0}\" not found for event \"{1}\" - on Sequence: \"{2}\"", Name, new object[] { KVP.Value, eventNames[KVP.Key], Name });
            else
              Program.WriteWarning("Function \"{0}\" not found for unknown event - on Sequence: \"{1}\"", Name, new object[] { KVP.Value, Name });
          }

          _s.WriteLine("\t\t\t}");
        }
      }
      _s.WriteLine("\t\t]");
      _s.WriteLine(",");
      KeyframeStoreSerializer.WriteJSON<MomentsEventKeyframe>(null, _a, _s, this.moments, "momentsKeystore", this);
    }
    #endregion
  }
}
