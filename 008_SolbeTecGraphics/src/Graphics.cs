using System;

#if WINDOWS
    using System.Security;
#endif

namespace SolbeTec.Graphics
{
    #region Enums 
    
    public enum eMatrix
    {
        view,
        projection,
        world,
        worldview,
        model = world
    }
    
    public enum eShadeMode
    {
        Flat = 1,
        Gouraud = 2
    }
    
    public enum eRenderMode
    {
        Normal	= 0,
        Mono	= 1,
        Lcd		= 2,
        VerticalLcd = 3,
        RegularDarkBg = 4
    };

    public enum eRenderState //doesn't really help to use mixed case enum names to match underlying API enumeratioons, so lets not bother ehh?
    {
        None,
        ZEnable,			/* WBOOL, measured in object distance */
        FillMode,			/* eFillMode */
        ZWriteEnable,		/* WBOOL, measured in object distance */
        SrcColourBlend,		/* Colour blend factors */
        SrcAlphaBlend,		/* Alpha blend factors */
        DestColourBlend,	/* Colour blend factors */
        DestAlphaBlend,		/* Alpha blend factors */
        CullMode,			/* BOOL clockwise front faces */
        ZFunc,				/* How to compare the Z value when rendering to a Zbuffer */
        ColourWriteEnable,  /* Flags to enable or disable writing to the colour buffer */		
        StencilEnable,		/* Stencil testing is enabled for this batch */
        StencilFail,		/* Action to take if stencil fails relative to the contents of the stencil buffer */
        StencilZFail,		/* Action to take if stencil depends on the Z buffer and the stencil passes but Z fails */
        StencilPass,		/* Action to take if both the stencil and Z test passes */
        StencilFunc,		/* The function used to compare the stenicl reference value with the contents of the stencil buffer */
        StencilRef,			/* The Reference value in the stencil buffer */
        StencilMask,		/* The mask to apply to all values read/written to the stnecil buffer */
        StencilWriteMask,	/* The write mask to apply to values written to the stencil buffer. */		
        Max
    }
    
    
    public enum eFogType
    {
        TableFog	= 1,	/* Use a nonlinear function of distance to colour the incoming
                         * pixels. There is only a limited number (small power of 2) of
                         * entries in the fog table (in z).
                         * This is the fastest mode. */
        VertexFog	= 2		/* Use the diffuse specular.w as the fog factor. */
    }
    
    public enum eFog
    {
        NoFog		= 0,
        ExpFog		= 1,
        Exp2Fog		= 2,
        LinearFog	= 3
    }
    
    /* Vertex structure of declarations.
     
       See VertexType->Components() table for types using these definitions
     
       Add any new types to the end of this table and make sure there isn't a border after the addition (if there
       is then simply add Sample in between the last type, border, and the border). */
    public enum VertexUsage
    {
        Position			= 1,
        Colour				= 2,
        Normal				= 3,
        Texcoord			= 4,
        BlendWeight			= 5,
        BlendIndices		= 6,
        PSize				= 7,
        Tangent				= 8,
        BiNormalL			= 9,
        TessFactor			= 10,
        PositionT			= 11,
        Fog					= 12,
        Depth				= 13,
        Sample				= 14,
        MaxVertexUsage		= 14,
    }
    
    public enum VertexType
    {
        Float1	    = 1,
        Float2	    = 2,
        Float3	    = 3,
        Float4	    = 4,
        Colour			= 5,
        Byte4		= 6,              /* Currently only used for blend indices */
        yyVTMaxType		= 6       /* Maximum number of components per vertex */
    }
    
    public enum ePrimType
    {
        None		= 0,	/* Used internally. No drawing of this type */
        PointList	= 1,
        LineList	= 2,
        LINELIST	= LineList,
        LineStrip	= 3,
        TriList		= 4,
        TriStrip	= 5,
        TriFan		= 6
    }
    
    /* From MS DirectX 8.0 Help files */
    [Flags]
    public enum eFVF
    {
        None				= 0,							/* Only there for free VBO's on XP RC's */
        XYZ					= unchecked ((int)0x00000002),	/* Always set? */
        Normal				= unchecked ((int)0x00000004),	/* No */
        Diffuse				= unchecked ((int)0x00000008),	/* Yes */
        Specular			= unchecked ((int)0x00000010),	/* No */
        Tex0				= unchecked ((int)0x00000020),	/* Yes */
        Tex1				= unchecked ((int)0x00000040),	/* Yes */
        Tex2				= unchecked ((int)0x00000080),	/* No */
        Tex3				= unchecked ((int)0x00000100),	/* No */
        Tex4				= unchecked ((int)0x00000200),	/* No */
        Tex5				= unchecked ((int)0x00000400),	/* No */
        Tex6				= unchecked ((int)0x00000800),	/* No */
        Tex7				= unchecked ((int)0x00001000),	/* No */
        Tex8				= unchecked ((int)0x00002000),	/* No */
        Element_Flag        = unchecked ((int)0x01000000),  /* If this bit is set then this is an element based VBO. i.e. if mTexMask is 0 then use element */
    }
    
    public enum eFillMode
    {
        Point		= 1,
        Wireframe	= 2,
        Solid		= 3
    }
    
    public enum eCull
    {
        NoCulling			= 0,
        Clockwise			= 1,
        CounterClockwise	= 2
    }
    
    [Flags]
    public enum eColourWriteEnableFlags
    {
        None				= 0,
        Red					= unchecked ((int)0x00000001),
        Green				= unchecked ((int)0x00000002),
        Blue				= unchecked ((int)0x00000004),
        Alpha				= unchecked ((int)0x00000008),
        All					= unchecked ((int)0x0000000F)
    }
    
    [Flags]
    public enum eFontAlign
    {
        vAlignTop			= 0x01,
        vAlignCentre		= 0x02,
        vAlignBottom		= 0x04,
        hAlignLeft			= 0x08,
        hAlignRight			= 0x10,
        hAlignCentre		= 0x20,
        LEFT				= hAlignLeft,
        TOP					= vAlignTop,
    }
    
    [Flags]
    public enum eFontStyleFlags
    {
        None		= 0,
        Italic		= 1 << 0,
        Bold		= 1 << 1
    }
    
    [Flags]
    public enum eTextureRenderFlags : byte
    {
        Normal				= 0x00,
        NoFlags				= Normal,
        FlipHorizontal		= 0x01,
        FlipVertical		= 0x02
    }
    
    /* Sampler states. Note: on DirectX don't use MIN_FILTER or MAG_FILTER. Use FILTER for a multipass filter */
    public enum eSamplerState
    {
        Filter				= 0,
        AddressU			= 1,
        AddressV			= 2,
        AddressW			= 3,
        Max					= 4
    }
    
    public enum eTextureWrap
    {
        Wrap,
        Clamp,
    }
    
    public enum eFilter
    {
        LinearFiltering,
        PointFiltering,
    }

    public enum ePointToIntRounding
    {
        Floor = 0,
        Round = 1,
        Ceil = 2
    }

    public enum eSupportedInterpreters
    {
        TrueType40 = 0,
        TrueType35 = 1
    }

    internal enum eClearFlags
    {
        eClearFlags_ClearNone = 0,
        eClearFlags_ClearColour = 1,
        eClearFlags_ClearZBuffer = 2,
        eClearFlags_ClearStencil = 4
    }

    [Flags]
    internal enum eTextureFlags
    {
        None = 0,
        Empty = 1,
        RenderTarget = 2,
        DepthBuffer = 4,
        StencilBuffer = 8
    }

    #endregion
}
