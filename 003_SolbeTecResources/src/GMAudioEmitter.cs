/*
 * Represents an audio emitter resource that stores a list of sounds for serialization and drives a
 * backend emitter through a handle. The handle is created lazily. The bool constructor can create
 * it at once; otherwise the first call to LinkToBus, SetPosition, SetGain, SetPitch or SetFalloff
 * creates it through CreateFn before forwarding the call. Every backend call goes through a static
 * delegate that starts as a stub and is replaced for all instances by SetImpl, and the finalizer
 * passes Handle to FreeFn.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using GMSCLibrary;
using SolbeTec.Resources.FastSerialisation;
using SolbeTec.Resources.WELREZO.Data;
using SolbeTec.Resources.WELREZO.Interfaces;
using SolbeTec.Resources.WELREZO.Stubs;

namespace SolbeTec.Resources;

[DataContract]
public class GMAudioEmitter : ResourceBase, IAudioEmitter
{
    [DataMember, GMSCSymbolicLink(typeof(List<ResourceSymbolicLink>))]
    public List<GMSound> sounds
    {
        get => GetValue(mSounds);
        set => SetValueAndThrowChange(value, ref mSounds);
    }
    
    public int Handle { get; private set; }
    
    /// <summary>
    /// Uses the given name, then the resource's name, then an empty string. For example, "emitter0"
    /// gives "emitter0.yy", and no name at all gives ".yy".
    /// </summary>
    public override string GetPath(string _name = null)
    {
        return (_name ?? name ?? string.Empty) + ".yy";
    }

    public override string GetDirectory(string _name = null)
    {
        // Puts the resource in an "audioemitters" folder named after it, with the same name
        // fallback as GetPath.
        return FileIO.PathCombine("audioemitters", _name ?? name ?? string.Empty);
    }

    private List<GMSound> mSounds = new();
    /// <summary>
    /// Set only by Init; until then, Handle keeps its default of zero.
    /// </summary>
    private bool          isInit;
    
    public GMAudioEmitter()
    {
    }
    
    public GMAudioEmitter(bool _init)
    {
        if (_init)
        {
            Init();
        }
    }

    private void Init()
    {
        Handle = CreateFn();
        isInit = true;
    }

    ~GMAudioEmitter()
    {
        // Runs on finalization whether or not Init ever ran, and passes the current Handle to
        // whichever FreeFn is installed.
        FreeFn(Handle);
    }
    
    public static void SetImpl(IAudioEmitter.Create          createFn,
                               IAudioEmitter.Free            freeFn,
                               IAudioEmitter.SetPosition     setPosFn,
                               IAudioEmitter.SetFalloff      setFalloffFn,
                               IAudioEmitter.SetGain         setGainFn,
                               IAudioEmitter.SetPitch        setPitchFn,
                               IAudioEmitter.SetBus          setBusFn)
    {
        CreateFn        = createFn;
        FreeFn          = freeFn;
        SetPositionFn   = setPosFn;
        SetFalloffFn    = setFalloffFn;
        SetGainFn       = setGainFn;
        SetPitchFn      = setPitchFn;
        SetBusFn        = setBusFn;
    }

    private static IAudioEmitter.Create        CreateFn = StubAudioEmitter.Create;
    private static IAudioEmitter.Free          FreeFn = StubAudioEmitter.Free;
    private static IAudioEmitter.SetPosition   SetPositionFn = StubAudioEmitter.SetPosition;
    private static IAudioEmitter.SetFalloff    SetFalloffFn = StubAudioEmitter.SetFalloff;
    private static IAudioEmitter.SetGain       SetGainFn = StubAudioEmitter.SetGain;
    private static IAudioEmitter.SetPitch      SetPitchFn = StubAudioEmitter.SetPitch;
    private static IAudioEmitter.SetBus        SetBusFn = StubAudioEmitter.SetBus;
    
    /// <summary>
    /// Creates the backend emitter if needed and then attaches it to the bus's handle. A null bus
    /// throws only after the emitter has been created.
    /// </summary>
    public void LinkToBus(AudioBus bus)
    {
        if (!isInit)
        {
            Init();
        }
        SetBusFn(Handle, bus.Handle);
    }

    public void SetPosition(double x, double y, double z)
    {
        if (!isInit)
        {
            Init();
        }
        SetPositionFn(Handle, x, y, z);
    }

    public void SetGain(double gain)
    {
        if (!isInit)
        {
            Init();
        }
        SetGainFn(Handle, gain);
    }

    public void SetPitch(double pitch)
    {
        if (!isInit)
        {
            Init();
        }
        SetPitchFn(Handle, pitch);
    }

    public void SetFalloff(double refDist, double maxDist, double factor)
    {
        if (!isInit)
        {
            Init();
        }
        SetFalloffFn(Handle, refDist, maxDist, factor);
    }
}
