/*
 * Starts the drawing layer once, the way a host does, and checks what reaches the renderer device:
 * quad vertices and transforms, primitive counts for strips, font measuring, glyph caching and
 * fallback, texture upload, render targets, SDL input, and the matrix and clip stacks. The fixture
 * opens a frame on a 640x480 desktop before any test runs, and every test draws into that frame.
 * Drawing is batched, so tests call VertexManager.Flush before reading the device. Tests that push
 * onto a Scene stack pop what they push so the next test starts from the full desktop and identity
 * matrix.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Core.CoreOS.FileAPI;
using Core.CoreOS.Graphics;
using Core.CoreOS.Input;
using Core.CoreOS.System;
using SDL2;
using SolbeTec.Core.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Graphics;
using Xunit;
using FNA = FNA3D.FNA3D;

/// <summary>Starts the drawing layer once, as a host does, with one 640x480 desktop in a frame.</summary>
public sealed class HostFixture
{
    /// <summary>
    /// The one desktop shared by all tests; its renderer handle and input state are what the tests
    /// inspect.
    /// </summary>
    public readonly Desktop Desk;

    public HostFixture()
    {
        Memory.Initialise();
        // FileSystem.Initialise is not public, so reflection installs a local file system with its
        // async queue and the Linux native file API before anything loads fonts or textures.
        typeof(FileSystem).GetMethod("Initialise", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] {
            new FileSystem_Local(new AsyncQueue(FileSystem_Local.MAX_CONCURRENT_REQUESTS), new NativeFileAPI_Linux()) });
        SystemPlatform.Initialise();
        Scene.Initialise();
        // Add returns an id and Get resolves it to the desktop object.
        Desk = DesktopManager.Get(DesktopManager.Add(640, 480, "tests", WindowState.Normal));
        // Both font folders are registered because the tests ask for Open Sans and DejaVu by
        // family, and DejaVu also serves as the fallback for a glyph.
        FontManager.ValidateFontFolder("/usr/share/fonts/truetype/open-sans");
        FontManager.ValidateFontFolder("/usr/share/fonts/truetype/dejavu");
        // An update followed by BeginFrame leaves a frame open, so tests can draw without starting
        // one.
        Desk.DoUpdate();
        Desk.BeginFrame();
    }

    /// <summary>
    /// Resolves the desktop's renderer handle to the device object whose bindings, counters and
    /// targets the tests read.
    /// </summary>
    public FNA.Device Device { get { return FNA.FromHandle<FNA.Device>(Desk.WindowDetails.Renderer); } }
}

[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<HostFixture> { }

[Collection("host")]
public class GraphicsTests
{
    private readonly HostFixture host;

    public GraphicsTests(HostFixture _host) { host = _host; }

    [Fact]
    public void DrawHandsQuadVerticesAndTransformToRenderer()
    {
        // A quad at (10,20) with size 30x40 under a (100,50) translation. The vertices keep local
        // coordinates and the translation reaches the shader's MVP transform instead.
        var red = new Colour(255, 0, 0, 255);
        Scene.PushTranslationF(100, 50, 0);
        Scene.DrawQuad(10, 20, 30, 40, red);
        // Flushing sends the batched quad to the device; the transform is read before the pop
        // changes it.
        VertexManager.Flush();
        Matrix4 mvp = ShaderManager.CurrentShader.GetTransform("MVPTransform");
        Scene.PopMatrix();

        var binding = host.Device.VertexBindings[0];
        // 12 bytes per vertex: two floats for position and one 32-bit colour.
        Assert.Equal(12, binding.vertexDeclaration.vertexStride);
        byte[] data = FNA.FromHandle<FNA.Buffer>(binding.vertexBuffer).Data;
        // Two triangles, six vertices: (10,20) (40,20) (40,60) (40,60) (10,60) (10,20), with the
        // far corner at 10+30 and 20+40.
        float[] expected = { 10, 20, 40, 20, 40, 60, 40, 60, 10, 60, 10, 20 };
        // The buffer may hold earlier draws, so every vertex-aligned offset is scanned and the
        // last run of six vertices matching the positions and colour is taken.
        int start = Enumerable.Range(0, data.Length / 12 - 6).Select(v => v * 12)
            .Last(o => Enumerable.Range(0, 6).All(i => BitConverter.ToSingle(data, o + i * 12) == expected[i * 2]
                && BitConverter.ToSingle(data, o + i * 12 + 4) == expected[i * 2 + 1] && BitConverter.ToUInt32(data, o + i * 12 + 8) == red.Value));
        Assert.True(start >= 0);
        // The local corner (10,20) plus the translation lands at screen (110,70).
        var ndc = Vector3.Transform(new Vector3(10, 20, 0), mvp);
        // NDC x in -1..1 maps to 0..640 through (x+1)*320. Y is flipped with (1-y)*240 because
        // screen y grows downward.
        Assert.Equal(110f, (ndc.X + 1) * 320, 2);
        Assert.Equal(70f, (1 - ndc.Y) * 240, 2);
    }

    /// <summary>
    /// Five vertices make 5-2=3 triangles as a strip and 5-1=4 segments as a line strip.
    /// </summary>
    [Theory]
    [InlineData(ePrimType.TriStrip, 3)]
    [InlineData(ePrimType.LineStrip, 4)]
    public void StripsDrawEveryPrimitive(ePrimType _prim, int _expected)
    {
        // Flushing first clears out earlier batches, so the counter difference counts only this
        // builder's draw.
        VertexManager.Flush();
        int before = host.Device.PrimitivesDrawn;
        var builder = new PrimitiveBuilder(_prim, null, VertexFormat.Standard2D_NoTexture, 5, "strip");
        // Y alternates 0,10,0,10,0 so neighbouring primitives do not collapse onto one line.
        for (int i = 0; i < 5; i++) { builder.Position(i * 10, i % 2 * 10); builder.Colour(new Colour(255, 0, 0, 255)); }
        builder.End(true);
        VertexManager.Flush();
        Assert.Equal(_expected, host.Device.PrimitivesDrawn - before);
    }

    [Fact]
    public void FontMeasuresTextAndFallsBack()
    {
        // Without kerning, a string's width is the plain sum of its glyph advances.
        FontTTF font = FontManager.GetFont("Open Sans", 12);
        Assert.Equal("Open Sans", font.FamilyName);
        Assert.Equal("Hello".Sum(c => (float)font.GetGlyph(c).advance), font.GetWidth("Hello"));
        // With the second argument true, the glyph holds a texture slot, and its rasterised pixels
        // are checked in that page.
        CachedGlyph h = font.GetGlyph('H', true);
        Assert.NotNull(h.slot);
        var page = FNA.FromHandle<FNA.Texture>(h.slot.TexturePage.GetActualTexture().Get());
        // Four bytes per pixel with alpha at offset 3. At least one row of the glyph's box must
        // hold a non-transparent pixel.
        Assert.Contains(Enumerable.Range(0, h.height), y => Enumerable.Range(0, h.width).Any(x => page.Levels[0][((h.slot.loc.y + y) * page.Width + h.slot.loc.x + x) * 4 + 3] != 0));

        // An unknown family falls back to the default family instead of failing.
        Assert.Equal(FontManager.DefaultFontFamily, FontManager.GetFont("No Such Family", 12).FamilyName);
        // This code point's glyph must come from a DejaVu face, so lookup falls through to another
        // loaded font.
        Assert.StartsWith("DejaVu", font.GetGlyph(0x263A).font.FamilyName);
    }

    [Fact]
    public void TexturesLoadPngAndMakeRenderTarget()
    {
        // A 2x1 RGBA PNG: an opaque red pixel and a blue pixel with alpha 128.
        string png = Path.Combine(Path.GetTempPath(), "solbetec_graphics_test.png");
        var info = new Hjg.Pngcs.ImageInfo(2, 1, 8, true);
        var writer = Hjg.Pngcs.FileHelper.CreatePngWriter(png, info, true);
        var line = new Hjg.Pngcs.ImageLine(info);
        int[] rgba = { 255, 0, 0, 255, 0, 0, 255, 128 };
        Array.Copy(rgba, line.Scanline, 8);
        writer.WriteRow(line, 0);
        writer.End();

        TextureRef loaded = TextureManager.Load(png);
        Assert.True(loaded.IsLoaded);
        loaded.GetActualTexture().Set(0);
        var tex = FNA.FromHandle<FNA.Texture>(loaded.GetActualTexture().Get());
        // The uploaded bytes must equal the source exactly, with no premultiplied alpha or channel
        // reordering.
        Assert.Equal(new byte[] { 255, 0, 0, 255, 0, 0, 255, 128 }, tex.Levels[0]);

        // A 64x32 render target. Pushing it must bind it on the device, and popping must leave no
        // target bound.
        TextureRef target = TextureManager.CreateRenderTarget(new ImageRef(64, 32, false), RendererTextureFlags.Linear);
        Scene.PushRenderTarget(target, true);
        Assert.True(FNA.FromHandle<FNA.Texture>(host.Device.RenderTargets[0].texture).IsRenderTarget);
        Scene.PopRenderTarget();
        Assert.Empty(host.Device.RenderTargets);
    }

    [Fact]
    public void InputFromSdlQueueReachesDesktop()
    {
        // An update first drains events left by earlier tests, so only the three pushed below are
        // seen.
        SystemPlatform.Update();
        host.Desk.DoUpdate();
        host.Desk.PreProcessFrame();
        uint id = host.Desk.WindowDetails.WindowId;
        var e = new SDL.SDL_Event { type = SDL.SDL_EventType.SDL_MOUSEMOTION };
        e.motion.windowID = id; e.motion.x = 40; e.motion.y = 30;
        SDL.SDL_PushEvent(ref e);
        e = new SDL.SDL_Event { type = SDL.SDL_EventType.SDL_MOUSEBUTTONDOWN };
        // SDL button 3 is the right button. Together with the left shift held on the key event,
        // this gives Right | Shift in the mask below.
        e.button.windowID = id; e.button.button = 3; e.button.x = 40; e.button.y = 30;
        SDL.SDL_PushEvent(ref e);
        e = new SDL.SDL_Event { type = SDL.SDL_EventType.SDL_KEYDOWN };
        e.key.windowID = id; e.key.keysym.sym = SDL.SDL_Keycode.SDLK_a; e.key.keysym.mod = SDL.SDL_Keymod.KMOD_LSHIFT;
        SDL.SDL_PushEvent(ref e);

        SystemPlatform.Update();
        host.Desk.DoUpdate();

        Assert.Equal(40, host.Desk.MouseX);
        Assert.Equal(30, host.Desk.MouseY);
        Assert.True(DesktopManager.HasMouseEvents);
        // The mask keeps only button and modifier bits, so other flags in MouseButtons do not
        // affect the result.
        Assert.Equal(eMouseButtons.Right | eMouseButtons.Shift, DesktopManager.MouseButtons & (eMouseButtons.All_Buttons | eMouseButtons.All_Modifiers));
        Assert.Equal(Key.A, Assert.Single(host.Desk.KeyEvents).Key);
    }

    [Fact]
    public void MatrixStackPushCombinesAndPopRestores()
    {
        // Pushes combine, so the world matrix carries both translations at once: 10 in M41 and 5
        // in M42.
        Scene.PushMatrix(Matrix4.CreateTranslation(10, 0, 0));
        Scene.PushMatrix(Matrix4.CreateTranslation(0, 5, 0));
        Assert.Equal(2, Scene.StackDepth);
        Matrix4 world = Scene.GetMatrix(eMatrix.world);
        Assert.Equal(10f, world.M41);
        Assert.Equal(5f, world.M42);
        Scene.PopMatrix();
        Assert.Equal(0f, Scene.GetMatrix(eMatrix.world).M42);
        // The third pop happens at depth 0. It must leave the depth at 0 and the world matrix at
        // identity, not throw.
        Scene.PopMatrix();
        Scene.PopMatrix();
        Assert.Equal(0, Scene.StackDepth);
        Assert.Equal(Matrix4.Identity, Scene.GetMatrix(eMatrix.world));
    }

    [Fact]
    public void ClipRectIsIntersectedWithCurrentClip()
    {
        // The first rect spans x 10..110 and y 10..110. The second spans x -10..40 and y 50..250.
        // Their intersection is x 10..40 and y 50..110, which is 10,50,30,60.
        Scene.PushClipRect(new rect(10, 10, 100, 100, true));
        Scene.PushClipRect(new rect(-10, 50, 50, 200, true));
        Assert.Equal(new[] { 10, 50, 30, 60 }, Rect(Scene.CurrentView));
        // A rect entirely outside the current clip leaves zero area, not a negative size.
        Scene.PushClipRect(new rect(300, 300, 10, 10, true));
        Assert.Equal(0, Scene.CurrentView.w * Scene.CurrentView.h);
        // Popping 10 is more than was pushed. The view must return to the full 640x480 desktop and
        // the device scissor must follow it.
        Scene.PopClipRect(10);
        Assert.Equal(new[] { 0, 0, 640, 480 }, Rect(Scene.CurrentView));
        var sc = host.Device.Scissor;
        Assert.Equal(new[] { 0, 0, 640, 480 }, new[] { sc.x, sc.y, sc.w, sc.h });
    }

    private static int[] Rect(irect _r) { return new[] { _r.x, _r.y, _r.w, _r.h }; }

    /// <summary>
    /// Fonts are cached per family and size, and a glyph keeps both its object and its texture slot
    /// across lookups.
    /// </summary>
    [Fact]
    public void GlyphCacheReusesFontsAndGlyphs()
    {
        FontTTF font = FontManager.GetFont("Open Sans", 14);
        Assert.Same(font, FontManager.GetFont("Open Sans", 14));
        Assert.NotSame(font, FontManager.GetFont("Open Sans", 15));
        CachedGlyph g = font.GetGlyph('g', true);
        GlyphTextureSlot slot = g.slot;
        Assert.Same(g, font.GetGlyph('g', true));
        Assert.Same(slot, g.slot);
    }

    [Fact]
    public void MeasuringAppliesKerningOnlyWhenAsked()
    {
        // The two fonts differ only in ApplyKerning, so any width difference for "AV" comes from
        // the pair's kerning.
        var kerned = FontManager.GetFont("DejaVu Sans", "Book", 20, eFontStyleFlags.None, eRenderMode.Normal, new FaceOpDescriptor { ApplyKerning = true });
        var plain = FontManager.GetFont("DejaVu Sans", "Book", 20, eFontStyleFlags.None, eRenderMode.Normal, new FaceOpDescriptor());
        float sum = kerned.GetGlyph('A').advance + kerned.GetGlyph('V').advance;
        // Without kerning, "AV" measures exactly the sum of the two advances; with kerning it is
        // narrower.
        Assert.Equal(sum, plain.GetWidth("AV"));
        Assert.True(kerned.GetWidth("AV") < sum);
    }
}
