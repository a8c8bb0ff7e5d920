/*
 * Wraps one audio effect of a chosen type as a resource whose parameter values are mirrored into a
 * backend handle. The typed constructor builds the default parameter set, passes it as doubles to
 * the static CreateFn and keeps the returned handle. SetParameter updates one parameter and
 * forwards it through SetParameterFn, and the finalizer releases the handle through FreeFn. All
 * three delegates start as stub implementations, and SetImpl swaps them for every instance. Static
 * helpers translate between effect types, track-name strings and display names.
 */
using System.Runtime.Serialization;
using SolbeTec.Resources.WELREZO.Enums;
using SolbeTec.Resources.WELREZO.Data;
using SolbeTec.Resources.WELREZO.Interfaces;
using SolbeTec.Resources.WELREZO.Stubs;

namespace SolbeTec.Resources;

[DataContract]
public class GMAudioEffect : ResourceBase, IHasAudioParam, IAudioEffect
{
    /// <summary>
    /// Only Type is a data member, and Parameters and Handle are assigned only by the typed
    /// constructor, so an instance built with the parameterless constructor has null Parameters and
    /// a zero Handle.
    /// </summary>
    [DataMember]
    public eAudioEffectType Type { get; set; }

    public AudioEffectParameter[] Parameters { get; }

    public int Handle { get; }

    public GMAudioEffect()
    {
    }
    
    public GMAudioEffect(eAudioEffectType effectType)
    {
        Type = effectType;
        // Parameters must exist before CreateFn runs, because the backend receives their values
        // flattened to a double array as its initial settings.
        Parameters = AudioEffectParameterSet.Create(effectType);
        Handle = CreateFn(Type, AudioEffectParameterSet.ToDoubleArray(Parameters));
    }

    ~GMAudioEffect()
    {
        // Runs when the garbage collector finalizes the object, and passes Handle to whichever
        // FreeFn is installed at that moment.
        FreeFn(Handle);
    }
    
    /// <summary>
    /// Effects created earlier keep handles from the previous CreateFn, but their later
    /// SetParameter calls and their finalization go through the newly installed delegates.
    /// </summary>
    public static void SetImpl(IAudioEffect.Create createFn,
        IAudioEffect.Free            freeFn,
        IAudioEffect.SetParameter    setParamFn)
    {
        CreateFn = createFn;
        FreeFn = freeFn;
        SetParameterFn = setParamFn;
    }

    private static IAudioEffect.Create CreateFn = StubAudioEffect.Create;
    private static IAudioEffect.Free FreeFn = StubAudioEffect.Free;
    private static IAudioEffect.SetParameter SetParameterFn = StubAudioEffect.SetParameter;

    /// <summary>
    /// Maps a track name to a new effect with default parameters. Any unlisted name returns null,
    /// including "audioEffect_bus" from TrackNameFromType, so callers must check the result; for
    /// example, "audioEffect_delay" gives a Delay effect with its own backend handle.
    /// </summary>
    public static GMAudioEffect FromTrackName(string trackName)
    {
        switch (trackName)
        {
            case "audioEffect_bitcrusher":
                return new GMAudioEffect(eAudioEffectType.Bitcrusher);
            case "audioEffect_compressor":
                return new GMAudioEffect(eAudioEffectType.Compressor);
            case "audioEffect_delay":
                return new GMAudioEffect(eAudioEffectType.Delay);
            case "audioEffect_gain":
                return new GMAudioEffect(eAudioEffectType.Gain);
            case "audioEffect_hishelf":
                return new GMAudioEffect(eAudioEffectType.Hishelf);
            case "audioEffect_hpf2":
                return new GMAudioEffect(eAudioEffectType.Hpf2);
            case "audioEffect_loshelf":
                return new GMAudioEffect(eAudioEffectType.Loshelf);
            case "audioEffect_lpf2":
                return new GMAudioEffect(eAudioEffectType.Lpf2);
            case "audioEffect_peakeq":
                return new GMAudioEffect(eAudioEffectType.PeakEQ);
            case "audioEffect_reverb1":
                return new GMAudioEffect(eAudioEffectType.Reverb1);
            case "audioEffect_tremolo":
                return new GMAudioEffect(eAudioEffectType.Tremolo);
        }
        return null;
    }
    
    /// <summary>
    /// Reverses FromTrackName and adds a Bus entry; any other type value returns null.
    /// </summary>
    public static string TrackNameFromType(eAudioEffectType type)
    {
        switch (type)
        {
            case eAudioEffectType.Bus:
                return "audioEffect_bus";
            case eAudioEffectType.Bitcrusher:
                return "audioEffect_bitcrusher";
            case eAudioEffectType.Compressor:
                return "audioEffect_compressor";
            case eAudioEffectType.Delay:
                return "audioEffect_delay";
            case eAudioEffectType.Gain:
                return "audioEffect_gain";
            case eAudioEffectType.Hishelf:
                return "audioEffect_hishelf";
            case eAudioEffectType.Hpf2:
                return "audioEffect_hpf2";
            case eAudioEffectType.Loshelf:
                return "audioEffect_loshelf";
            case eAudioEffectType.Lpf2:
                return "audioEffect_lpf2";
            case eAudioEffectType.PeakEQ:
                return "audioEffect_peakeq";
            case eAudioEffectType.Reverb1:
                return "audioEffect_reverb1";
            case eAudioEffectType.Tremolo:
                return "audioEffect_tremolo";
        }
        return null;
    }

    public AudioEffectParameter GetParameter(int index)
    {
        return Parameters[index];
    }

    public void SetParameter(int index, object val)
    {
        // An index outside 0 to Parameters.Length-1 throws IndexOutOfRangeException from this
        // array access.
        var param = Parameters[index];
        param.SetValue(val);
        // The backend gets param.CurrentValue after SetValue rather than val itself, so the handle
        // receives exactly what SetValue stored.
        SetParameterFn(Handle, index, param.CurrentValue);
    }

    /// <summary>
    /// Bus and any other type value without a label here return null.
    /// </summary>
    public string GetDisplayName()
    {
        switch (Type)
        {
            case eAudioEffectType.Bitcrusher:
                return "Bitcrusher";
            case eAudioEffectType.Compressor:
                return "Compressor";
            case eAudioEffectType.Delay:
                return "Delay";
            case eAudioEffectType.Gain:
                return "Gain";
            case eAudioEffectType.Hishelf:
                return "Hi-shelf";
            case eAudioEffectType.Hpf2:
                return "HPF2";
            case eAudioEffectType.Loshelf:
                return "Lo-shelf";
            case eAudioEffectType.Lpf2:
                return "LPF2";
            case eAudioEffectType.PeakEQ:
                return "Peak-EQ";
            case eAudioEffectType.Reverb1:
                return "Reverb";
            case eAudioEffectType.Tremolo:
                return "Tremolo";
        }
        return null;
    }
}
