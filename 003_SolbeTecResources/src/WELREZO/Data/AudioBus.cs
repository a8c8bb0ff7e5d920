/*
 * Wraps a bus handle obtained through static delegates shared by every instance, which start as
 * the no-op StubAudioBus functions until SetImpl swaps them. The constructor builds the bus's own
 * parameter array and creates the handle, and the finalizer frees it. SetLayout fills up to
 * EffectSlots slots and clears leftover ones. SetParameter clamps a value before sending it to the
 * handle.
 */
using System.Runtime.Serialization;
using SolbeTec.Resources.WELREZO.Enums;
using SolbeTec.Resources.WELREZO.Interfaces;

namespace SolbeTec.Resources.WELREZO.Data
{
    [DataContract]
    public class AudioBus : IHasAudioParam, IAudioBus
    {
        #region Impl.
        /// <summary>
        /// Each call site reads the delegate current at that moment, so a later SetImpl also
        /// changes what existing buses call.
        /// </summary>
        private static IAudioBus.Create     CreateFn         = Stubs.StubAudioBus.Create;
        private static IAudioBus.Free       FreeFn           = Stubs.StubAudioBus.Free;
        private static IAudioBus.GetParameter GetParameterFn = Stubs.StubAudioBus.GetParameter;
        private static IAudioBus.SetParameter SetParameterFn = Stubs.StubAudioBus.SetParameter;
        private static IAudioBus.GetEffect    GetEffectFn    = Stubs.StubAudioBus.GetEffect;
        private static IAudioBus.SetEffect    SetEffectFn    = Stubs.StubAudioBus.SetEffect;
        private static IAudioBus.ClearEffect  ClearEffectFn  = Stubs.StubAudioBus.ClearEffect;
        #endregion

        #region Constants
        public const int EffectSlots = 8;
        #endregion

        #region Properties
        public eAudioEffectType Type => eAudioEffectType.Bus;

        public int EffectSlotsUsed => Effects.Count;

        public AudioEffectParameter[] Parameters { get; private set; }

        public int Handle { get; private set; }
        #endregion

        #region Fields
        private List<GMAudioEffect> Effects { get; set; }
        #endregion

        #region Constructors
        public AudioBus()
        {
            Effects = new();
            Parameters = AudioEffectParameterSet.Create(eAudioEffectType.Bus);

            // The handle comes from whichever CreateFn is installed now, so SetImpl has to run
            // before a bus is built for it to get a real handle; the stub gives -1.
            Handle = CreateFn();
        }

        ~AudioBus()
        {
            // Uses the FreeFn installed when the finalizer runs, which can differ from the one
            // that matched CreateFn.
            FreeFn(Handle);
        }
        #endregion

        #region Interface
        public static void SetImpl(IAudioBus.Create createFn, IAudioBus.Free freeFn, IAudioBus.GetParameter getParamFn, IAudioBus.SetParameter setParamFn, IAudioBus.GetEffect getEffectFn, IAudioBus.SetEffect setEffectFn, IAudioBus.ClearEffect clearEffectFn)
        {
            CreateFn = createFn;
            FreeFn = freeFn;
            GetParameterFn = getParamFn;
            SetParameterFn = setParamFn;
            GetEffectFn = getEffectFn;
            SetEffectFn = setEffectFn;
            ClearEffectFn = clearEffectFn;
        }

        public void SetLayout(List<GMAudioEffect> effects)
        {
            // Example: with 3 effects stored and 10 passed in, slots 0 to 7 are set, nothing is
            // cleared and 8 entries are kept. With 6 stored and 3 passed in, slots 0 to 2 are set,
            // and slots 3 to 5 are cleared where GetEffectFn reports something other than -1.
            int commonEffectSlotsUsed = Math.Min(effects.Count, EffectSlots);

            for (int i = 0; i < commonEffectSlotsUsed; ++i)
            {
                SetEffectFn(Handle, i, effects[i].Handle);
            }

            for (int j = commonEffectSlotsUsed; j < Effects.Count; ++j)
            {
                if (GetEffectFn(Handle, j) != -1)
                {
                    ClearEffectFn(Handle, j);
                }
            }

            // GetRange copies into a new list, so later edits to the caller's list leave Effects
            // unchanged.
            Effects = effects.GetRange(0, commonEffectSlotsUsed);
        }

        public void SetParameter(int index, object val)
        {
            // An out-of-range index throws before the handle is touched; SetValue clamps, so gain
            // -2 is stored and sent as 0.0.
            AudioEffectParameter param = Parameters[index];
            param.SetValue(val);
            SetParameterFn(Handle, index, param.CurrentValue);
        }

        public string GetDisplayName()
            => "Bus";
        #endregion
    }
}
