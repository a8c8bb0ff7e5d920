/*
 * Keeps a static registry of shaders keyed by name, each file loaded once, and assigns the shaders
 * that the 2D vertex formats draw with. Initialise fills the registry and makes "standard" and
 * "flat" the defaults for the textured and untextured formats. Quit disposes every shader and
 * nulls the registry, so it must come last.
 */
using System.Collections.Generic;

namespace SolbeTec.Graphics
{
	public class ShaderManager
	{
		public static Shader CurrentShader { get; private set; }

		private static Shader StandardTexShader { get; set; }
		private static Shader StandardFlatShader { get; set; }

		private static Dictionary<string, Shader> ms_Shaders;

		static ShaderManager()
		{
			ms_Shaders = new Dictionary<string, Shader>();
		}

		internal static void Initialise()
		{
			Load("blend_add", "Shaders/FXB/AddBlend.fxb");
			Load("blend_mul", "Shaders/FXB/MultiplyBlend.fxb");
			Load("blend_sub", "Shaders/FXB/SubtractBlend.fxb");
			Load("blend_std", "Shaders/FXB/NormalBlend.fxb");
			Load("greyscale", "Shaders/FXB/GreyscaleShader.fxb");

			Load("tint", "Shaders/FXB/TintShader.fxb");
			Load("tint_notex", "Shaders/FXB/TintShader_NoTex.fxb");

			Load("blur", "Shaders/FXB/BlurShader.fxb");
			Load("standard_alpha_test", "Shaders/FXB/StandardATestShader.fxb");
			// These two are kept as the fallbacks SetCurrentShader uses for null arguments.
			StandardTexShader = Load("standard", "Shaders/FXB/StandardShader.fxb");
			StandardFlatShader = Load("flat", "Shaders/FXB/FlatShader.fxb");

			VertexFormat.Standard2D.Shader = StandardTexShader;
			VertexFormat.Standard2D_NoTexture.Shader = StandardFlatShader;
		}

		internal static void Reload()
		{
			// Reloads each shader in place, keeping the same objects under the same names.
			foreach (var shader in ms_Shaders.Values)
				shader.Load();
		}

		internal static void Quit()
		{
			foreach (var shader in ms_Shaders.Values)
				shader.Dispose();
			
			ms_Shaders.Clear();
			ms_Shaders = null;
		}

		public static Shader Get(string _name)
		{
            Shader ret = null;
            // A null name returns null instead of reaching TryGetValue.
            if (_name != null)
			    ms_Shaders.TryGetValue(_name, out ret);
			return ret;
		}

		public static void SetCurrentShader(Shader _texShader, Shader _flatShader = null, Shader _tex2Shader = null)
		{
			// Null texture or flat arguments fall back to the standards, but a null two-texture
			// shader stays null.
			Shader tex = _texShader ?? StandardTexShader;
			Shader flat = _flatShader ?? StandardFlatShader;
			Shader tex2 = _tex2Shader;

			// Flushing only on a real change avoids breaking batches, and flushing before
			// reassigning draws queued vertices with the shaders they were queued under.
			if (VertexFormat.Standard2D.Shader != tex || VertexFormat.Standard2D_NoTexture.Shader != flat || VertexFormat.Standard2D_2Texture.Shader != tex2)
			{
				VertexManager.Flush();

				VertexFormat.Standard2D.Shader = tex;
				VertexFormat.Standard2D_NoTexture.Shader = flat;
				VertexFormat.Standard2D_2Texture.Shader = tex2;
			}
		}

		internal static void ActualSetCurrentShader(Shader _shader)
		{
			if (CurrentShader != _shader)
			{
				// Switching to null only clears CurrentShader, with no flush.
				if (_shader != null)
					_shader.Flush();

				CurrentShader = _shader;
			}
		}

		public static Shader Load(string _name, string _filepath)
		{
			Shader shader = null;
			// An existing name returns the loaded shader and ignores _filepath, so Load("tint",
			// "x.fxb") after Initialise still gives the TintShader.
			if (!ms_Shaders.TryGetValue(_name, out shader))
			{
				shader = new Shader(_filepath);
				if (shader != null)
					ms_Shaders.Add(_name, shader);
			}
			return shader;
		}

		public static void Free(string _name)
		{
			Shader shader;
			// Unknown names are ignored; the entry is removed before disposal.
			if (ms_Shaders.TryGetValue(_name, out shader))
			{
				ms_Shaders.Remove(_name);
				shader.Dispose();
			}
		}
	}
}
