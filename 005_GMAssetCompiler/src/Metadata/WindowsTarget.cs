/*
 * Describes the Windows platform and is the base of the other Windows-family targets. Texture
 * settings are fixed, the shader model follows Program.ZeusProject, and compatibility is decided
 * by reading the machine field from the PE header of the executable at the given path and
 * requiring its bitness to match Program.Is64BitGame. ReadMachineType reads the file, Is64BitImage
 * classifies the machine, and Is64BitMachine compares the result and turns an IOException into
 * false.
 */
using System;
using System.IO;
using App.Ini.Model;
using App.Json;
using GMAssetCompiler;
using Lookup;

namespace Metadata;

internal class WindowsTarget : IPlatformTarget {
    public virtual string Name => "Windows";
    public virtual string Description => "Windows OS platform, targeting Direct X";
    public virtual OutputKind OutputType => OutputKind.Bytecode;
    public string Extension => ".win";

    public int TPageWidth => 2048;

    public int TPageHeight => 2048;

    public int TPageBorderTop => 0;

    public int TPageBorderBottom => 0;

    public int TPageBorderLeft => 0;

    public int TPageBorderRight => 0;
    public TextureFormat OpaqueTextureType => TextureFormat.DXT5;
    public TextureFormat AlphaTextureType => TextureFormat.DXT5;

    /// <summary>
    /// Virtual so subclasses can fix a shader model; this base reads Program.ZeusProject on every
    /// access.
    /// </summary>
    public virtual eShaderType ShaderType {
        get {
            if (Program.ZeusProject)
                return eShaderType.HLSL11;
            return eShaderType.HLSL9;
        }
    }

    public virtual bool LowerCaseFileNames => false;
    public virtual bool RemoveSpacesExternalFilenames => false;

    public virtual bool IsCompatible(string fullPath) {
        return Is64BitMachine(fullPath);
    }

    private static bool Is64BitMachine(string FullPathToExe) {
        bool result;
        try {
            bool? isImage64Bit = Is64BitImage(FullPathToExe);
            // A null result (machine not classified) counts as not 64-bit here and below, so such
            // an image is accepted only when Program.Is64BitGame is false.
            bool bothAre64Bit = isImage64Bit.GetValueOrDefault() && Program.Is64BitGame;
            if (bothAre64Bit) {
                result = true;
            }
            else {
                bool bothAre32Bit = !isImage64Bit.GetValueOrDefault() && !Program.Is64BitGame;
                result = bothAre32Bit;
            }
        }
        catch (IOException ex) {
            Console.WriteLine("Error determining machine type for " + FullPathToExe + " Exception: " + ex.ToString());
            result = false;
        }
        return result;
    }

    public enum MachineType : ushort {
        Unknown = 0,
        Am33 = 467,
        Amd64 = 34404,
        Arm = 448,
        Ebc = 3772,
        I386 = 332,
        Ia64 = 512,
        Arm64 = 36929,
        Mips16 = 614,
        MipsFpu = 870,
        MipsFpu16 = 1126,
        PowerPc = 496,
        PowerPcFp = 497,
        R4000 = 358,
        Sh3 = 418,
        Sh3Dsp = 419,
        Sh4 = 422,
        Sh5 = 424,
        Thumb = 450,
        WceMipsV2 = 361
    }

    public static MachineType ReadMachineType(string FullPathToExe) {
        FileStream source = new FileStream(FullPathToExe, FileMode.Open, FileAccess.Read);
        BinaryReader binaryReader = new BinaryReader(source);
        // Offset 60 of the DOS header holds the 32-bit file offset of the PE header, read on the
        // next line.
        source.Seek(60L, SeekOrigin.Begin);
        int offset = binaryReader.ReadInt32();
        source.Seek(offset, SeekOrigin.Begin);
        bool noPeSignature = binaryReader.ReadUInt32() != 17744U;
        if (noPeSignature) {
            throw new IOException("Can't find PE header");
        }
        // The 16-bit machine field follows the four-byte signature; the cast lets values outside
        // the enum through unnamed, and Is64BitImage maps them to null.
        MachineType result = (MachineType)binaryReader.ReadUInt16();
        binaryReader.Close();
        source.Close();
        return result;
    }

    public static bool? Is64BitImage(string FullPathToExe) {
        MachineType machineType = ReadMachineType(FullPathToExe);
        if (machineType != MachineType.Amd64 && machineType != MachineType.Ia64) {
            if (machineType != MachineType.I386) {
                return null;
            }
            return false;
        }
        return true;
    }


    public ushort PackRgba4444(int A, int R, int G, int B) {
        return (ushort)(((A & 0xF0) << 8) | ((R & 0xF0) << 4) | (G & 0xF0) | ((B & 0xF0) >> 4));
    }

    public uint PackRgba8888(int A, int R, int G, int B) {
        return (uint)((A << 24) | (R << 16) | (G << 8) | B);
    }
}
