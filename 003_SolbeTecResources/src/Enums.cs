// Enums the model names and no file of this part holds, written from their callers.
namespace SolbeTec.Resources
{
	/// <summary>Where a sprite's origin sits; eOriginMethods.GetOriginPos gives its position. Custom is set by hand.</summary>
	public enum eOrigin
	{
		TopLeft = 0,
		TopCentre = 1,
		TopRight = 2,
		MiddleLeft = 3,
		MiddleCentre = 4,
		MiddleRight = 5,
		BottomLeft = 6,
		BottomCentre = 7,
		BottomRight = 8,
		Custom = 9,
		/// <summary>Older name of TopLeft.</summary>
		UpperLeft = TopLeft,
	}

	/// <summary>The built-in particle textures; None means the emitter's sprite is used.</summary>
	public enum ePSysTexture
	{
		None = -1,
		Pixel = 0,
		Disk,
		Square,
		Line,
		Star,
		Circle,
		Ring,
		Sphere,
		Flare,
		Spark,
		Explosion,
		Cloud,
		Smoke,
		Snow,
	}

	/// <summary>Target platforms as bit flags (read and written as a long by GMBaseGroup).</summary>
	[Flags]
	public enum eTargetPlatforms : long
	{
		None = 0,
		AllPlatforms = -1,
	}

	/// <summary>The kinds of built-in sequence track (TrackNames maps each to its label and name).</summary>
	public enum eBuiltinTrack
	{
		UserDefined,Gain,Pitch,Falloff,Rotation,BlendAdd,BlendMultiply,Mask,Subject,Position,Scale,Origin,ImageSpeed,ImageIndex,ClippingMask,Group,FrameSize,CharacterSpacing,LineSpacing,ParagraphSpacing,TextEffect_Thickness,TextEffect_CoreColour,TextEffect_GlowStart,TextEffect_GlowEnd,TextEffect_GlowColour,TextEffect_OutlineDistance,TextEffect_OutlineColour,TextEffect_ShadowSoftness,TextEffect_ShadowOffset,TextEffect_ShadowColour,AudioEffect_Bus,AudioEffect_Bitcrusher,AudioEffect_Compressor,AudioEffect_Delay,AudioEffect_Gain,AudioEffect_Hishelf,AudioEffect_Hpf2,AudioEffect_Loshelf,AudioEffect_Lpf2,AudioEffect_Peakeq,AudioEffect_Reverb1,AudioEffect_Tremolo,
	}
}

namespace SolbeTec.Resources.WELREZO.Enums
{
	/// <summary>The audio effects of the audio engine; Invalid marks an unknown one.</summary>
	public enum eAudioEffectType
	{
		Invalid = -1,
		Bitcrusher = 0,
		Delay,
		Gain,
		Hpf2,
		Lpf2,
		Reverb1,
		Tremolo,
		PeakEQ,
		Hishelf,
		Loshelf,
		EQ,
		Compressor,
		Bus,
	}
}
