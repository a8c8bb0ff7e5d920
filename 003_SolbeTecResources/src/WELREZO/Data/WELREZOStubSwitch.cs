/*
 * Chooses, per audio interface, the concrete Type to use: a stub or the welrezo.dll wrapper.
 * UseStubs picks the table at each lookup and defaults to stubs; GetType returns only the Type and
 * creates nothing.
 */
using System;
using System.Collections.Generic;

using SolbeTec.Resources.WELREZO.Interfaces;
using SolbeTec.Resources.WELREZO.Data;
using SolbeTec.Resources.WELREZO.Stubs;

namespace SolbeTec.Resources.WELREZO.Data
{
    /// <summary>
    /// Maps each audio interface to either its stub or its welrezo.dll implementation.
    /// </summary>
    public static class WELREZOStubSwitch
    {
        /// <summary>
        /// Read on every GetType call, so changing it affects later lookups only, not Types already
        /// returned.
        /// </summary>
        public static bool UseStubs = true;
        
        private static readonly Dictionary<Type, Type> Stubs = new()
        {
            { typeof(IAudioBus), typeof(StubAudioBus) },
            { typeof(IAudioEffect), typeof(StubAudioEffect) },
            { typeof(IAudioEmitter), typeof(StubAudioEmitter) },
        };

        private static readonly Dictionary<Type, Type> Impls = new()
        {
            { typeof(IAudioBus), typeof(WELREZOAudioBus) },
            { typeof(IAudioEffect), typeof(WELREZOAudioEffect) },
            { typeof(IAudioEmitter), typeof(WELREZOAudioEmitter) },
        };

        /// <summary>
        /// Indexing the dictionary throws KeyNotFoundException for any interface other than
        /// IAudioBus, IAudioEffect and IAudioEmitter.
        /// </summary>
        public static Type GetType(Type type)
        {
            if (UseStubs)
                return Stubs[type];
        	return Impls[type];
        }
    }
}
