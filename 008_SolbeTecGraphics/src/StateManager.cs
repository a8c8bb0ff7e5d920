/*
 * Caches render and sampler states so that only real changes reach the renderer. Setters store a
 * requested value and keep one bit per state in a change mask, which stays set only while the
 * requested value differs from the last applied one. Flush sends the flagged values to RenderState
 * and records them as applied. States keeps one manager per integer context in a dictionary and
 * forwards its static calls to whichever manager SetContext last selected. Initialise, NewContext
 * and SetContext must therefore run before any forwarded call.
 */
using System;

using Core.CoreOS.Graphics;
using SolbeTec.Core.Utils;

namespace SolbeTec.Graphics
{
    public class StateManager
    {
        private RenderState m_RenderState;

        private const uint TRUE = 1;
        private const uint FALSE = 0;

        private const int NUM_RENDER_STATES = 19;

        /// <summary>
        /// Current arrays hold the values last sent to the renderer. Next arrays hold requested
        /// values that Flush has not yet applied.
        /// </summary>
        private uint[] m_CurrentRenderStates;
        private uint[] m_NextRenderStates;

        /// <summary>
        /// Sampler arrays pack four states per stage at index stage * 4 + state. That gives 32
        /// entries for 8 stages, and each entry maps to one bit of ChangeSamplerFlags.
        /// </summary>
        private uint[] m_CurrentSamplerStates;
        private uint[] m_NextSamplerStates;

        private uint[] m_BackupRenderStates;
        private uint[] m_BackupSamplerStates;


        #region Properties
        public int MAX_TEXTURES
        {
            get { return 8; }
        }

        public ulong ChangeSamplerFlags { get; set; }

        public ulong ChangeFlags { get; set; }

        #endregion

        public StateManager()
        {
            Initialise();
        }

        public void Initialise()
        {
            m_RenderState = new RenderState();

            m_CurrentRenderStates = new uint[NUM_RENDER_STATES];
            m_NextRenderStates = new uint[NUM_RENDER_STATES];
            m_CurrentSamplerStates = new uint[4 * MAX_TEXTURES];
            m_NextSamplerStates = new uint[4 * MAX_TEXTURES];

            m_BackupRenderStates = new uint[NUM_RENDER_STATES];
            m_BackupSamplerStates = new uint[4 * MAX_TEXTURES];

            ChangeFlags = 0;

            // Entry 0 keeps the array's zero. These defaults are copied into the requested array
            // below, so both arrays start equal and no change bits are set.
            m_CurrentRenderStates[1] = 1;
            m_CurrentRenderStates[2] = 3;
            m_CurrentRenderStates[3] = 1;
            m_CurrentRenderStates[4] = 1;
            m_CurrentRenderStates[5] = 1;
            m_CurrentRenderStates[6] = 0;
            m_CurrentRenderStates[7] = 0;
            m_CurrentRenderStates[8] = 2;
            m_CurrentRenderStates[9] = 4;
            m_CurrentRenderStates[10] = 15;
            m_CurrentRenderStates[11] = 0;
            m_CurrentRenderStates[12] = 1;
            m_CurrentRenderStates[13] = 1;
            m_CurrentRenderStates[14] = 1;
            m_CurrentRenderStates[15] = 8;
            m_CurrentRenderStates[16] = 0;
            m_CurrentRenderStates[17] = uint.MaxValue;
            m_CurrentRenderStates[18] = uint.MaxValue;

            // BlockCopy counts bytes, so 19 uint entries need 19 * 4 = 76 bytes.
            Buffer.BlockCopy(m_CurrentRenderStates, 0, m_NextRenderStates, 0, NUM_RENDER_STATES * 4);

            int index = 0;
            for (int i = 0; i < MAX_TEXTURES; ++i)
            {
                m_CurrentSamplerStates[index] = 0;
                m_CurrentSamplerStates[index + 1] = 0;
                m_CurrentSamplerStates[index + 2] = 0;
                m_CurrentSamplerStates[index + 3] = 0;

                index += 4;
            }
            for (int i = 0; i < 4 * MAX_TEXTURES; ++i)
            {
                m_NextSamplerStates[i] = m_CurrentSamplerStates[i];
            }
        }

        /// <summary>
        /// Does nothing if the value is already requested. Otherwise the bit is set when the value
        /// differs from the applied one and cleared when it returns to it. For example, with 1
        /// applied, setting 2 flags the bit, and setting 1 again clears it, so Flush sends nothing.
        /// The enum value indexes the array directly.
        /// </summary>
        public void SetRenderState(eRenderState _state, uint _value)
        {
            if (m_NextRenderStates[(int)_state] == _value)
                return;

            if (m_CurrentRenderStates[(int)_state] != _value)
            {
                ChangeFlags |= (1ul << (int)_state);
            }
            else
            {
                ChangeFlags &= ~(1ul << (int)_state);
            }

            m_NextRenderStates[(int)_state] = _value;

        }

        public void SetSamplerState(int _stage, eSamplerState _state, uint _value)
        {
            // For example, stage 2 and state 3 give index 11 and bit 11. There is no range check
            // here as there is in GetSamplerState, so an index past 31 throws from the array
            // access.
            int index = (_stage * 4) + (int)_state;
            if (m_NextSamplerStates[index] == _value)
            {
                return;
            }

            if (m_CurrentSamplerStates[index] != _value)
            {
                ChangeSamplerFlags |= (1ul << index);
            }
            else
            {
                ChangeSamplerFlags &= ~(1ul << index);
            }

            m_NextSamplerStates[index] = _value;

        }

        /// <summary>
        /// Returns the requested value, which may not yet be applied. Indices outside 0..18 return
        /// 0.
        /// </summary>
        public uint GetRenderState(eRenderState _state)
        {
            if ((int)_state < 0 || (int)_state >= NUM_RENDER_STATES)
            {
                return 0;
            }

            return m_NextRenderStates[(int)_state];
        }

        public uint GetSamplerState(int _stage, eSamplerState _state)
        {
            if (_stage < 0 || _stage >= MAX_TEXTURES)
                return 0;

            if ((int)_state < 0 || (int)_state >= 4)
                return 0;

            return m_NextSamplerStates[(_stage * 4) + (int)_state];
        }


        public void Save()
        {
        }

        /// <summary>
        /// Routes every value through the setters, so only values that differ from the applied
        /// state get flagged for the next Flush.
        /// </summary>
        public void Restore()
        {
            for (int i = 0; i < NUM_RENDER_STATES; ++i)
                SetRenderState((eRenderState)i, m_BackupRenderStates[i]);

            for (int i = 0; i < MAX_TEXTURES; ++i)
                for (int j = 0; j < 4; ++j)
                    SetSamplerState(i, (eSamplerState)j, m_BackupSamplerStates[(i * 4) + j]);
        }

        /// <summary>
        /// Each flagged entry is passed to RenderState and copied into the applied array, then that
        /// mask is reset to zero.
        /// </summary>
        public void Flush()
        {
            if (ChangeFlags != 0)
            {
                for (int i = 0; i < NUM_RENDER_STATES; ++i)
                {
                    if ((ChangeFlags & (1ul << i)) != 0)
                    {
                        m_RenderState.Set((eRenderState)i, m_NextRenderStates[i]);
                        m_CurrentRenderStates[i] = m_NextRenderStates[i];
                    }
                }

                ChangeFlags = 0;
            }

            if (ChangeSamplerFlags != 0)
            {
                for (int i = 0; i < 4 * MAX_TEXTURES; ++i)
                {
                    if ((ChangeSamplerFlags & (1ul << i)) != 0)
                    {
                        // Splits the flat index back into stage and state. For example, bit 13
                        // becomes stage 3, state 1.
                        int sampler = i / 4;
                        m_RenderState.SetSampler(sampler, (eSamplerState)(i % 4), m_NextSamplerStates[i]);
                        m_CurrentSamplerStates[i] = m_NextSamplerStates[i];
                    }
                }

                ChangeSamplerFlags = 0;
            }
        }

        public void Force()
        {
            // Replaces the render mask with a fixed set of bits and ORs all four sampler bits of
            // each stage (15 << (i * 4)) into the sampler mask. Flush then resends those states
            // even where they already match the applied values.
            ChangeFlags = 511998;
            for (int i = 0; i < MAX_TEXTURES; ++i)
                ChangeSamplerFlags |= 15uL << (i * 4);

            Flush();
        }
    }


    public static class States
    {
        /// <summary>
        /// Maps context IDs to their managers. Initialise must create it before any other context
        /// call.
        /// </summary>
        private static System.Collections.Generic.Dictionary<int, StateManager> ms_StateManagers;

        private static StateManager ms_CurrentStateManager;

        internal const int DefaultContext = 0;

        #region Properties
        /// <summary>
        /// These members forward to the current manager and throw NullReferenceException if
        /// SetContext has not yet selected one.
        /// </summary>
        public static int MAX_TEXTURES
        {
            get { return ms_CurrentStateManager.MAX_TEXTURES; }
        }

        public static ulong ChangeSamplerFlags
        {
            get { return ms_CurrentStateManager.ChangeSamplerFlags; }
        }

        public static ulong ChangeFlags
        {
            get { return ms_CurrentStateManager.ChangeFlags; }
        }
        #endregion

        internal static void Initialise()
        {
            ms_StateManagers = new System.Collections.Generic.Dictionary<int, StateManager>();
        }

        /// <summary>
        /// Dictionary.Add throws if the context ID is already registered.
        /// </summary>
        internal static void NewContext(int _context)
        {
            StateManager manager = new StateManager();

            ms_StateManagers.Add(_context, manager);
        }

        /// <summary>
        /// Counts up from 1, so DefaultContext 0 is never returned. With keys 0, 1 and 2 it returns
        /// 3. The ID is not reserved until NewContext adds it.
        /// </summary>
        internal static int GetAvailableContext()
        {
            int context = 1;
            while (ms_StateManagers.ContainsKey(context)) ++context;
            return context;
        }

        /// <summary>
        /// An unknown ID leaves the current manager as it was.
        /// </summary>
        internal static void SetContext(int _context)
        {
            StateManager manager = null;
            if (ms_StateManagers.TryGetValue(_context, out manager))
            {
                ms_CurrentStateManager = manager;
            }
        }

        /// <summary>
        /// Removing an ID does not change which manager is current.
        /// </summary>
        internal static void DeleteContext(int _context)
        {
            StateManager manager = null;
            if (ms_StateManagers.TryGetValue(_context, out manager))
            {
                ms_StateManagers.Remove(_context);
            }
        }

        public static StateManager GetCurrent()
        {
            return ms_CurrentStateManager;
        }

        internal static void Flush()
        {
            ms_CurrentStateManager.Flush();
        }

        public static void Set(eRenderState _state, uint _value)
        {
            ms_CurrentStateManager.SetRenderState(_state, _value);
        }

        public static void SetSampler(int _stage, eSamplerState _state, uint _value)
        {
            ms_CurrentStateManager.SetSamplerState(_stage, _state, _value);
        }

        public static void Force()
        {
            ms_CurrentStateManager.Force();
        }

    }
}
