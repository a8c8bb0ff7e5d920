// Example: starts the 2-D drawing layer the way a host does (SystemPlatform, Scene,
// DesktopManager.Add, then frames of DoUpdate / BeginFrame / EndFrame) and runs its four jobs:
// drawing (vertices and clip rectangles as the renderer stand-in receives them), fonts, textures,
// and mouse/key input sent through SDL's event queue. Prints one line per check; exit code 1 if
// any check fails. Run under Xvfb: xvfb-run -a dotnet run --project examples/SolbeTecGraphics.Example
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Core.CoreOS.FileAPI;
using SolbeTec.FileAPI;
using Core.CoreOS.Graphics;
using Core.CoreOS.Input;
using Core.CoreOS.System;
using SDL2;
using SolbeTec.Core.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using FNA = FNA3D.FNA3D;

static class Program
{
    /// <summary>
    /// Number of checks that failed; Main returns 1 when it is non-zero.
    /// </summary>
    static int failures;
    /// <summary>
    /// The one desktop opened in Main; the jobs read its window, size and input from it.
    /// </summary>
    static Desktop desk;

    /// <summary>
    /// Prints PASS or FAIL, adding the detail in brackets when given; a failure only increments the
    /// counter, so later checks still run.
    /// </summary>
    static void Check(string _what, bool _ok, string _detail = "")
    {
        Console.WriteLine((_ok ? "PASS " : "FAIL ") + _what + (_detail.Length > 0 ? "  (" + _detail + ")" : ""));
        if (!_ok) failures++;
    }

    /// <summary>
    /// Turns the desktop's renderer handle back into the device object, whose bindings, scissor and
    /// counters the checks read.
    /// </summary>
    static FNA.Device Device { get { return FNA.FromHandle<FNA.Device>(desk.WindowDetails.Renderer); } }

    /// <summary>
    /// Draws, flushes, and finds the expected vertices (x, y, colour[, u, v]) in the vertex buffer the
    /// renderer stand-in was last given. Returns the screen position of the first one through the
    /// model-view-projection matrix the shader held for the draw.
    /// </summary>
    static bool Drawn(Action _draw, float[][] _verts, uint _colour, out float _sx, out float _sy)
    {
        // Flush sends the batched vertices to the device, so the buffer bound at slot 0 holds
        // them.
        _draw();
        VertexManager.Flush();
        _sx = _sy = float.NaN;
        var binding = Device.VertexBindings[0];
        // Each vertex is read at a stride step: x and y as floats at offsets 0 and 4, the colour
        // as a uint at 8, and u and v at 12 and 16 for entries with four numbers.
        int stride = binding.vertexDeclaration.vertexStride;
        byte[] data = FNA.FromHandle<FNA.Buffer>(binding.vertexBuffer).Data;
        // Tries every start position where the whole expected run of _verts.Length vertices still
        // fits in the buffer.
        for (int start = 0; start + _verts.Length * stride <= data.Length; start += stride)
        {
            bool match = true;
            for (int v = 0; v < _verts.Length && match; v++)
            {
                int o = start + v * stride;
                // Positions match within 0.01 and the colour must be equal; entries with only x
                // and y skip the texture coordinates.
                match = Near(BitConverter.ToSingle(data, o), _verts[v][0]) && Near(BitConverter.ToSingle(data, o + 4), _verts[v][1])
                        && BitConverter.ToUInt32(data, o + 8) == _colour
                        && (_verts[v].Length < 4 || (Near(BitConverter.ToSingle(data, o + 12), _verts[v][2]) && Near(BitConverter.ToSingle(data, o + 16), _verts[v][3])));
            }
            if (match)
            {
                // The expected vertices are untransformed, so the screen position comes from
                // applying the shader's MVP matrix to the first one.
                Matrix4 mvp = ShaderManager.CurrentShader.GetTransform("MVPTransform");
                var ndc = Vector3.Transform(new Vector3(_verts[0][0], _verts[0][1], 0), mvp);
                // NDC from -1 to 1 maps to pixels with y flipped: on a 640x480 desktop NDC (0,0)
                // gives (320,240) and (-1,1) gives (0,0).
                _sx = (ndc.X + 1) * 0.5f * desk.Width;
                _sy = (1 - ndc.Y) * 0.5f * desk.Height;
                return true;
            }
        }
        return false;
    }

    static bool Near(float _a, float _b) { return Math.Abs(_a - _b) < 0.01f; }

    static float[] V(float _x, float _y) { return new[] { _x, _y }; }

    static void DrawJob()
    {
        var red = new Colour(255, 0, 0, 255);
        float sx, sy;

        // The translation stays pushed for the box below, which stacks a second matrix on it.
        Scene.PushTranslationF(100, 50, 0);
        // A 30x40 quad at (10,20) arrives as two triangles sharing (40,60) and (10,20); on screen
        // it sits at 10+100, 20+50.
        bool ok = Drawn(() => Scene.DrawQuad(10, 20, 30, 40, red), new[] { V(10, 20), V(40, 20), V(40, 60), V(40, 60), V(10, 60), V(10, 20) }, red.Value, out sx, out sy);
        Check("draw: quad vertices and colour", ok);
        Check("draw: quad under a pushed translation lands at (110,70)", Near(sx, 110) && Near(sy, 70), sx + "," + sy);

        Scene.PushMatrix(Matrix4.CreateTranslation(0, 200, 0));
        // The box is drawn as bands 2 wide: the first six vertices form the top band from y 0 to 2
        // and the next two start the right band; (0,0) under (100,50) plus (0,200) lands at
        // (100,250).
        ok = Drawn(() => Scene.DrawBox(0, 0, 50, 30, red, null, 2), new[] { V(0, 0), V(50, 0), V(50, 2), V(50, 2), V(0, 2), V(0, 0), V(50, 0), V(50, 30) }, red.Value, out sx, out sy);
        Check("draw: box under two pushed matrices lands at (100,250)", ok && Near(sx, 100) && Near(sy, 250), sx + "," + sy);
        Scene.PopMatrix();
        // Both pops undo the job's matrices, so the line below is checked at its own coordinates.
        Scene.PopMatrix();

        var blue = new Colour(0, 0, 255, 255);
        ok = Drawn(() => Scene.DrawLine(20, 300, 120, 300, 4, blue), new[] { V(20, 298), V(120, 298), V(120, 302), V(120, 302), V(20, 302), V(20, 298) }, blue.Value, out sx, out sy);
        Check("draw: line as a quad 4 wide after the pops", ok && Near(sx, 20) && Near(sy, 298), sx + "," + sy);

        // Eight segments give 45-degree steps: the first fan triangle spans angles 0 to 45 from
        // the centre and the second 45 to 90, which with the vertical radius 10 is (300,310).
        float c = (float)Math.Cos(Math.PI / 4), s = (float)Math.Sin(Math.PI / 4);
        ok = Drawn(() => Scene.DrawEllipse(300, 300, 20, 10, 8, blue), new[] { V(300, 300), V(320, 300), V(300 + 20 * c, 300 + 10 * s), V(300, 300), V(300 + 20 * c, 300 + 10 * s), V(300, 310) }, blue.Value, out sx, out sy);
        Check("draw: ellipse fan", ok);

        var grey = new Colour(128, 128, 128, 255);
        // Spacing 50 over a 100x100 rect gives vertical lines at x 0, 50 and 100, then horizontal
        // ones from y 0; the first ten end points, taken in pairs, are compared.
        ok = Drawn(() => Scene.DrawGrid(new rect(0, 0, 100, 100, true), 50, 50, true, true, grey),
                   new[] { V(0, 0), V(0, 100), V(50, 0), V(50, 100), V(100, 0), V(100, 100), V(0, 0), V(100, 0), V(0, 50), V(100, 50) }, grey.Value, out sx, out sy);
        Check("draw: grid lines", ok);

        // Eight equal pixels for a 4x2 image; the quad takes its size from the texture, so (5,6)
        // spans to (9,8), with UVs 0 to 1 and the white vertex colour.
        var image = new ImageRef(4, 2, Enumerable.Repeat(0xff00ff00u, 8).ToArray(), true);
        var texture = TextureManager.Create(image);
        ok = Drawn(() => Scene.DrawTexturedQuad(texture, new point(5, 6)), new[] { new float[] { 5, 6, 0, 0 }, new float[] { 9, 6, 1, 0 }, new float[] { 9, 8, 1, 1 } }, Colour.White.Value, out sx, out sy);
        var tex = FNA.FromHandle<FNA.Texture>(Device.SamplerTextures[0]);
        // Sampler 0 must hold the 4-wide texture, whose first texel equals the given pixel value.
        Check("draw: textured quad with its texture bound", ok && tex != null && tex.Width == 4 && BitConverter.ToUInt32(tex.Levels[0], 0) == 0xff00ff00u);

        Scene.PushClipRect(new rect(10, 10, 100, 100, true));
        Scene.PushTranslationF(20, 30, 0);
        Scene.PushClipRect(new rect(0, 0, 200, 50, true));
        var sc = Device.Scissor;
        // The inner clip (0,0,200,50) moved by (20,30) runs from (20,30) to (220,80); cut to the
        // outer (10,10) to (110,110) it becomes x 20, y 30, width 90, height 50.
        Check("clip: pushed clip is moved by the matrix and cut to the outer clip", sc.x == 20 && sc.y == 30 && sc.w == 90 && sc.h == 50, sc.x + "," + sc.y + "," + sc.w + "," + sc.h);
        Scene.PopClipRect();
        sc = Device.Scissor;
        Check("clip: pop restores the outer clip", sc.x == 10 && sc.y == 10 && sc.w == 100 && sc.h == 100);
        // Pops run in the reverse order of the pushes: the matrix, then the outer clip.
        Scene.PopMatrix();
        Scene.PopClipRect();
        texture.Dispose();
    }

    static void FontJob()
    {
        // Both folders are registered before any family is looked up, and the checks need both
        // families installed there.
        FontManager.ValidateFontFolder("/usr/share/fonts/truetype/open-sans");
        FontManager.ValidateFontFolder("/usr/share/fonts/truetype/dejavu");
        Check("fonts: families found in the folders", FontManager.IsFontAvailable("Open Sans") && FontManager.IsFontAvailable("DejaVu Sans"));

        FontTTF font = FontManager.GetFont("Open Sans", 12);
        float w, h;
        font.MeasureString("Hello", out w, out h);
        // Loose bounds for five characters at size 12: 20 to 60 pixels wide and over 10 high.
        Check("fonts: Open Sans 12 measures \"Hello\"", font.FamilyName == "Open Sans" && w > 20 && w < 60 && h > 10, "w=" + w + " h=" + h);
        CachedGlyph glyph = font.GetGlyph('H', true);
        var page = FNA.FromHandle<FNA.Texture>(glyph.slot.TexturePage.GetActualTexture().Get());
        // Looks for a non-zero alpha byte in the glyph's slot: at 4 bytes per pixel, slot pixel
        // (x,y) starts at ((loc.y+y)*page width + loc.x + x)*4, and alpha is at +3.
        bool inked = Enumerable.Range(0, glyph.height).Any(y => Enumerable.Range(0, glyph.width).Any(x => page.Levels[0][((glyph.slot.loc.y + y) * page.Width + glyph.slot.loc.x + x) * 4 + 3] != 0));
        Check("fonts: glyph 'H' rendered into its glyph cache page", glyph.width > 0 && glyph.uv[1].x > glyph.uv[0].x && inked);

        // Counting primitives around one flush isolates this draw: two glyphs at two triangles
        // each make 4.
        int before = Device.PrimitivesDrawn;
        font.DrawOrderedText("Hi", 10, 10, 1, 1, eFontAlign.hAlignLeft, eFontAlign.vAlignTop, Colour.White);
        VertexManager.Flush();
        Check("fonts: drawing \"Hi\" sends two glyph quads", Device.PrimitivesDrawn - before == 4, (Device.PrimitivesDrawn - before).ToString());

        FontTTF fallback = FontManager.GetFont("No Such Family", 12);
        Check("fonts: a missing family falls back to the default font", fallback.FamilyName == FontManager.DefaultFontFamily);
        // Asks Open Sans for code point 0x263A; the glyph returned must belong to another font
        // whose family name starts with DejaVu.
        CachedGlyph smiley = font.GetGlyph(0x263A);
        Check("fonts: a character Open Sans lacks comes from a replacement font", smiley != null && smiley.font != font && smiley.font.FamilyName.StartsWith("DejaVu"), smiley?.font?.FamilyName);
    }

    static void TextureJob()
    {
        string png = Path.Combine(Path.GetTempPath(), "solbetec_example.png");
        var pixels = new uint[] { 0xff0000ff, 0xff00ff00, 0xffff0000, 0x80ffffff };
        var info = new Hjg.Pngcs.ImageInfo(2, 2, 8, true);
        var writer = Hjg.Pngcs.FileHelper.CreatePngWriter(png, info, true);
        for (int row = 0; row < 2; row++)
        {
            var line = new Hjg.Pngcs.ImageLine(info);
            for (int x = 0; x < 2; x++)
                for (int b = 0; b < 4; b++)
                    line.Scanline[x * 4 + b] = (int)((pixels[row * 2 + x] >> (8 * b)) & 0xff);
            writer.WriteRow(line, row);
        }
        writer.End();
        TextureRef loaded = TextureManager.Load(png);
        loaded.GetActualTexture().Set(0);
        var tex = FNA.FromHandle<FNA.Texture>(loaded.GetActualTexture().Get());
        // The second texel, 4 bytes into level 0, must equal Raw[1] of the texture's image, so the
        // channel order in the file survived the load.
        Check("textures: PNG made here loads as a 2x2 texture", loaded.IsLoaded && loaded.width == 2 && loaded.height == 2 && tex != null
              && BitConverter.ToUInt32(tex.Levels[0], 4) == loaded.GetActualTexture().ImageRef.Raw[1]);

        TextureRef target = TextureManager.CreateRenderTarget(new ImageRef(64, 32, false), RendererTextureFlags.Linear);
        Scene.PushRenderTarget(target, true);
        // While the target is pushed, exactly one render target must be bound and be a
        // render-target texture; after the pop none is.
        bool bound = Device.RenderTargets.Length == 1 && FNA.FromHandle<FNA.Texture>(Device.RenderTargets[0].texture).IsRenderTarget;
        Scene.PopRenderTarget();
        Check("textures: render target created and bound", target.GetActualTexture().IsRenderTarget && bound && Device.RenderTargets.Length == 0);
    }

    static void Push(SDL.SDL_Event _e)
    {
        // SDL copies the event into its queue, and the next SystemPlatform.Update reads it from
        // there.
        SDL.SDL_PushEvent(ref _e);
    }

    static void InputJob()
    {
        // Each made-up event carries this window id so it is routed to this desktop.
        uint id = desk.WindowDetails.WindowId;
        // The window system's own events (window shown, pointer entered) come first.
        SystemPlatform.Update();
        desk.DoUpdate();
        desk.PreProcessFrame();
        var e = new SDL.SDL_Event();
        e.type = SDL.SDL_EventType.SDL_MOUSEMOTION;
        // The pointer moves to (40,30), then button 1 is pressed at the same spot.
        e.motion.windowID = id; e.motion.x = 40; e.motion.y = 30;
        Push(e);
        e = new SDL.SDL_Event();
        e.type = SDL.SDL_EventType.SDL_MOUSEBUTTONDOWN;
        e.button.windowID = id; e.button.button = 1; e.button.state = 1; e.button.x = 40; e.button.y = 30;
        Push(e);
        e = new SDL.SDL_Event();
        e.type = SDL.SDL_EventType.SDL_KEYDOWN;
        e.key.windowID = id; e.key.state = 1;
        // Key A with left Control held; the Control check below reads this modifier through
        // DesktopManager.MouseButtons.
        e.key.keysym.sym = SDL.SDL_Keycode.SDLK_a; e.key.keysym.scancode = SDL.SDL_Scancode.SDL_SCANCODE_A; e.key.keysym.mod = SDL.SDL_Keymod.KMOD_LCTRL;
        Push(e);

        // Update drains the SDL queue into the platform, and DoUpdate hands the three events to
        // the desktop.
        SystemPlatform.Update();
        desk.DoUpdate();

        Check("input: mouse move reaches the desktop", desk.MouseX == 40 && desk.MouseY == 30, desk.MouseX + "," + desk.MouseY);
        var packets = new List<MouseEventPacket>();
        // ProcessMouseEvents passes each queued mouse packet to the callback; exactly one,
        // carrying the left button, is expected.
        DesktopManager.ProcessMouseEvents(packets.Add);
        Check("input: click queued as a left-button event", (DesktopManager.MouseButtons & eMouseButtons.Left) != 0 && packets.Count == 1 && packets[0].Buttons.HasFlag(eMouseButtons.Left));
        Check("input: key press reaches the desktop's key events", desk.KeyEvents.Count == 1 && desk.KeyEvents[0].Key == Key.A && desk.KeyEvents[0].IsDown
              && (DesktopManager.MouseButtons & eMouseButtons.Control) != 0);
    }

    static int Main()
    {
        // Memory is set up first, before the file API and the platform start.
        Memory.Initialise();
        // The file API the image loader reads through; its Initialise is internal to 004 (the
        // studio host started it), so it is reached by reflection here.
        typeof(FileSystem).GetMethod("Initialise", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] {
            new FileSystem_Local(new AsyncQueue(FileSystem_Local.MAX_CONCURRENT_REQUESTS), new NativeFileAPI_Linux()) });
        // The platform and scene start before the desktop is added, and the desktop must exist
        // before anything is drawn.
        SystemPlatform.Initialise();
        Scene.Initialise();
        int id = DesktopManager.Add(640, 480, "SolbeTecGraphics example", WindowState.Normal);
        desk = DesktopManager.Get(id);
        Check("window: desktop opened with a renderer", desk != null && desk.WindowDetails.Renderer != IntPtr.Zero && desk.Width == 640);

        desk.DoUpdate();
        // The drawing, font and texture jobs share one frame between BeginFrame and EndFrame;
        // input runs after it with its own updates.
        desk.BeginFrame();
        DrawJob();
        FontJob();
        TextureJob();
        desk.EndFrame();

        InputJob();

        // The platform is shut down before the total is printed.
        SystemPlatform.Shutdown();
        Console.WriteLine(failures == 0 ? "All checks passed." : failures + " check(s) failed.");
        return failures == 0 ? 0 : 1;
    }
}
