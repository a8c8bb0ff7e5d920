namespace ArrayAccess
{
    /// <summary>Severity of a CompileError.</summary>
    public enum ErrorCategory
    {
        Error, Warning,
    }
}

namespace MemberDefinitions
{
    /// <summary>
    /// Feature bits of a built-in function; GMLCompile ORs the bits of every function a project
    /// calls into GMAssets.FunctionClassifications.
    /// </summary>
    [System.Flags]
    public enum BuiltinCategory : long
    {
        GMConstants_None = 0,
    }
}

namespace FileTransfer
{
    /// <summary>What a FileTransferItem names.</summary>
    public enum AssetKind
    {
        File = 0, Folder = 1,
    }
}

namespace App.Tree
{
    /// <summary>What a TreeNode stands for.</summary>
    internal enum NodeKind
    {
        Folder, Item,
    }
}
