/*
 * Describes the data of a Windows tablet (Wintab) interface in managed form: packet field masks,
 * button and status codes, window message numbers, and structs for axis ranges, pen orientation,
 * rotation and extension packets. The EWintabPacketBit mask chooses which fields a packet carries,
 * and the message numbers identify incoming tablet events. The structs lean on C#'s default
 * sequential layout so that marshalling can copy them field by field into native memory.
 */
using System;
using System.Runtime.InteropServices;
using OSTypes;

namespace Graphics
{
	internal enum EWintabPacketButtonCode
	{
		TBN_NONE = 0,
		TBN_UP,
		TBN_DOWN
	}

	/// <summary>
	/// Each PK_ value is one distinct bit, so PK_PKTBITS_ALL, the OR of bits 0 through 12, is
	/// 0x1FFF.
	/// </summary>
	[Flags]
	internal enum EWintabPacketBit
	{
		PK_CONTEXT = (1 << 0),
		PK_STATUS = (1 << 1),
		PK_TIME = (1 << 2),
		PK_CHANGED = (1 << 3),
		PK_SERIAL_NUMBER = (1 << 4),
		PK_CURSOR = (1 << 5),
		PK_BUTTONS = (1 << 6),
		PK_X = (1 << 7),
		PK_Y = (1 << 8),
		PK_Z = (1 << 9),
		PK_NORMAL_PRESSURE = (1 << 10),
		PK_TANGENT_PRESSURE = (1 << 11),
		PK_ORIENTATION = (1 << 12),
		PK_PKTBITS_ALL = (PK_CONTEXT | PK_STATUS | PK_TIME | PK_CHANGED | PK_SERIAL_NUMBER |
							PK_CURSOR | PK_BUTTONS | PK_X | PK_Y | PK_Z |
							PK_NORMAL_PRESSURE | PK_TANGENT_PRESSURE | PK_ORIENTATION)
	};

	/// <summary>
	/// Each status value is its own bit, so a status word can be tested with a bitwise AND.
	/// </summary>
	internal enum EWintabPacketStatusValue
	{
		TPS_PROXIMITY = 0x0001,
		TPS_QUEUE_ERR = 0x0002,
		TPS_MARGIN = 0x0004,
		TPS_GRAB = 0x0008,
		TPS_INVERT = 0x0010
	}

	internal enum EWintabEventMessage /* From pktdef.h */
	{
		/// <summary>
		/// The numbers count up from a base of 0x7FF0, so WT_PACKET is 0x7FF0 and WT_PACKETEXT is
		/// 0x7FF8.
		/// </summary>
		WT_PACKET = (0x7FF0 + 0),    // WTPKT in wParam, LOWORD(lParam) = ORed CXFLAG bits
		WT_CTXOPEN = (0x7FF0 + 1),    // Context opened, wParam=hCtx, loWord(LParam)=status
		WT_CTXCLOSE = (0x7FF0 + 2),    // Context closed, wParam=hCtx
		WT_CTXUPDATE = (0x7FF0 + 3),    // Context update, wParam=hCtx,
		WT_CTXOVERLAP = (0x7FF0 + 4),    // Context overlap, wParam=hCtx
		WT_PROXIMITY = (0x7FF0 + 5),    // Cursor in range,wParam=hCtx, wParm=CXFLAG bits
		WT_INFOCHANGE = (0x7FF0 + 6),    // Reserved for future
		WT_CSRCHANGE = (0x7FF0 + 7),    // Cursor type change, wParam=hCtx,lParam=lCsr,
		WT_PACKETEXT = (0x7FF0 + 8),    // Packet Extension data available, wParam = hCtx, lParam = 0
	};

	internal struct WintabAxis
	{
		public Int32 axMin;
		public Int32 axMax;
		public UInt32 axUnits;
		public FIX32 axResolution;
	};

	internal struct WintabAxisArray
	{
		/// <summary>
		/// SizeConst makes the marshaller place exactly three WintabAxis values inline, not a
		/// pointer to an array.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
		public WintabAxis[] array;
	};

	internal struct WTOrientation
	{
		public int orAzimuth;
		public int orAltitude;
		public int orTwist;
	}

	internal struct WTRotation
	{
		public int rotPitch;
		public int rotRoll;
		public int rotYaw;
	}

	/// <summary>
	/// Field order sets the marshalled layout, so reordering these fields or those of the nested
	/// structs changes the byte offsets.
	/// </summary>
	internal struct WintabPacketExt
	{
		public WTExtensionBase pkBase;
		public WTExpKeyData pkExpKey;
		public WTSliderData pkTouchStrip;
		public WTSliderData pkTouchRing;
	};

	internal struct WTExpKeyData
	{
		public byte nTablet;
		public byte nControl;
		public byte nLocation;
		public byte nReserved;
		public WTPKT nState;
	}

	internal struct WTSliderData
	{
		public byte nTablet;
		public byte nControl;
		public byte nMode;
		public byte nReserved;
		public WTPKT nPosition;
	}

	internal struct WTExtensionBase
	{
		public HCTX nContext;
		public UInt32 nStatus;
		public WTPKT nTime;
		public uint nSerialNumber;
	}
}
