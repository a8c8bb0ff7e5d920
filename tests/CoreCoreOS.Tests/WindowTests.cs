/*
 * Drives a real 200 by 100 SDL window. Events are pushed onto SDL's queue and pumped at once, and
 * the tests check that key events reach OnKeyboardDown with window, key and modifier translated.
 * They also check that state and visibility changes read back, and that IME composition opens and
 * closes. xUnit builds a new instance, and so a new window, for each test, and Dispose destroys
 * it.
 */
using System;
using SDL2;
using Core.CoreOS.Graphics;
using Core.CoreOS.Input;
using Core.CoreOS.System;
using Xunit;

namespace CoreCoreOS.Tests
{
    [Collection("Platform")]
    public sealed class WindowTests : IDisposable
    {
        readonly WindowDetails window = Windowing.CreateWindow("test", 200, 100, WindowState.Normal);

        public void Dispose()
        {
            // The handler is cleared so a delegate added by one test does not receive events in
            // the next.
            SystemPlatform.OnKeyboardDown = null;
            Windowing.DestroyWindow(window);
        }

        /// <summary>
        /// Update runs straight after the push, so the event is delivered before Push returns and
        /// asserts can follow at once.
        /// </summary>
        static void Push(SDL.SDL_Event _e)
        {
            SDL.SDL_PushEvent(ref _e);
            SystemPlatform.Update();
        }

        [Fact]
        public void KeyEventThroughSdlQueueReachesDelegate()
        {
            Key key = Key.None;
            KeyModifiers mods = KeyModifiers.None;
            int windowId = 0;
            SystemPlatform.OnKeyboardDown += (w, mod, scancode, sym, repeat, unicode) => { windowId = w; mods = mod; key = sym; };

            SDL.SDL_Event e = new SDL.SDL_Event { type = SDL.SDL_EventType.SDL_KEYDOWN };
            e.key.windowID = window.WindowId;
            e.key.keysym.sym = SDL.SDL_Keycode.SDLK_F5;
            e.key.keysym.mod = SDL.SDL_Keymod.KMOD_LCTRL;
            Push(e);

            Assert.Equal((int) window.WindowId, windowId);
            Assert.Equal(Key.F5, key);
            Assert.Equal(KeyModifiers.LControl, mods);
        }

        [Fact]
        public void WindowStateAndVisibilityChange()
        {
            Assert.Equal(WindowState.Normal, Windowing.GetWindowState(window));
            Windowing.SetWindowState(window, WindowState.Fullscreen);
            Assert.Equal(WindowState.Fullscreen, Windowing.GetWindowState(window));
            Windowing.SetWindowState(window, WindowState.Normal);
            Assert.Equal(WindowState.Normal, Windowing.GetWindowState(window));

            Windowing.SetWindowVisible(window, false);
            Assert.False(Windowing.GetWindowVisible(window));
            Windowing.SetWindowVisible(window, true);
            Assert.True(Windowing.GetWindowVisible(window));
        }

        [Fact]
        public void CompositionKeepsImeOpenUntilTextArrives()
        {
            SDL.SDL_Event edit = new SDL.SDL_Event { type = SDL.SDL_EventType.SDL_TEXTEDITING };
            edit.edit.windowID = window.WindowId;
            // A text-editing event with a non-empty composition marks the IME candidate window
            // open. The following text-input event, with no text set, must close it.
            unsafe { edit.edit.text[0] = (byte) 'k'; }
            Push(edit);
            Assert.True(Windowing.IsIMECandidateWindowOpen());

            SDL.SDL_Event input = new SDL.SDL_Event { type = SDL.SDL_EventType.SDL_TEXTINPUT };
            input.text.windowID = window.WindowId;
            Push(input);
            Assert.False(Windowing.IsIMECandidateWindowOpen());
        }
    }
}
