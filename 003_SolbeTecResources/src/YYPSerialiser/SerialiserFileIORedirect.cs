/*
 * Declares file IO as abstract members: byte-image reads and writes, file and folder existence
 * checks, path joining and file-name extraction, so each subclass decides how paths reach storage.
 */
namespace SolbeTec.Resources.YYPSerialiser
{
    public abstract class SerialiserFileIORedirect
    {
        public abstract byte[] ReadDataFile(string path);

        public abstract bool WriteDataFile(string path, byte[] fileImage);

        public abstract bool CheckFileExists(string path);
        
        public abstract bool CheckFolderExists(string path);

        public abstract string PathCombine(params string[] paths);

        public abstract string GetFileName(string path);
    }
}
