/*
 * Packs every file found recursively under a root folder into one data file and then writes a JSON
 * metadata file beside it, at the output path plus ".metadata". Arguments are the root folder, an
 * optional output path (default "output.data" inside the root) and an optional exposed web path
 * (default "/assets"). Each entry maps a web-style path to byte offsets in the data file. The
 * metadata also carries the package size and a fresh GUID. With no arguments nothing is read or
 * written.
 */
using System;
using System.IO;
using System.Collections.Generic;

/* This file packer takes the files under a folder and writes them one after another into a single data file.
 * The files are listed with their start and end offsets in a metadata file next to it.
 * Each file is loaded in memory first and then written to disk.
 */
namespace WASMfilepacker
{
    class Program
    {
        /// <summary>
        /// One packed file: its path as the directory scan returned it, plus its byte range in the
        /// data file, where start is inclusive and end is exclusive.
        /// </summary>
        public class FileInfo
        {
            public String filename;
            public long start;
            public long end;
            public bool audio;
        }

        static void Main(string[] args)
        {
            String exposedPath = "/assets";

            if ( args.Length > 0 )
            {
                String rootFolder = args[0];
                String outputPath = Path.Combine(rootFolder, "output.data");

                if ( args.Length > 1 )
                {
                    outputPath = args[1];
                }

                if ( args.Length > 2 )
                {
                    exposedPath = args[2]; // NOTE: This is the path from where the executable in the web will search for such files
                }

                // Returned paths begin with rootFolder exactly as typed, which the Substring when
                // building metadata names relies on.
                String[] fileList = Directory.GetFiles(rootFolder, "*", SearchOption.AllDirectories);
                String fullOutputPath = Path.GetFullPath(outputPath);
                // Full paths let the loop skip the output and metadata files from an earlier run
                // when they sit inside the root, so a package never contains itself.
                String fullMetadataPath = Path.GetFullPath(outputPath + ".metadata");

                List<FileInfo> filesToWrite = new List<FileInfo>();

                // FileMode.Create truncates an existing package, so offsets always start at 0.
                FileStream fileStream = new FileStream(outputPath, FileMode.Create);

                for (var fileIdx = 0; fileIdx < fileList.Length; ++fileIdx)
                {
                    String fullFilePath = Path.GetFullPath(fileList[fileIdx]);
                    if (String.Equals(fullFilePath, fullOutputPath, StringComparison.Ordinal) || String.Equals(fullFilePath, fullMetadataPath, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    Byte[] fileInMemory = File.ReadAllBytes(fileList[fileIdx]);

                    FileInfo fileInfo = new FileInfo();
                    fileInfo.filename = fileList[fileIdx];

                    // Files are written back to back, so a 10-byte file at start 0 gets end 10 and
                    // the next file starts at 10.
                    fileInfo.start = fileStream.Position;

                    fileStream.Write(fileInMemory, 0, fileInMemory.Length);

                    fileInfo.end = fileStream.Position;

                    fileInfo.audio = false;

                    filesToWrite.Add(fileInfo);
                }

                // Because writing began at 0, the final position equals the sum of all packed file
                // lengths.
                long totalSize = fileStream.Position;

                fileStream.Close();

                StreamWriter metadataFile = new StreamWriter(outputPath + ".metadata", false, System.Text.Encoding.UTF8);

                metadataFile.WriteLine("{");
                metadataFile.WriteLine("\t\"files\":");
                metadataFile.WriteLine("\t[");

                for (int fileIdx = 0; fileIdx < filesToWrite.Count; ++fileIdx)
                {
                    // Example: with root "src" and file "src\img\a.png", this gives "img\a.png",
                    // and the default exposed path turns it into "/assets/img/a.png".
                    String finalFilename = filesToWrite[fileIdx].filename.Substring(rootFolder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); // NOTE: removes the separator after the root folder
                    String withExposedFilename = exposedPath + "/" + finalFilename;
                    withExposedFilename = withExposedFilename.Replace('\\', '/');

                    metadataFile.WriteLine("\t\t{");
                    metadataFile.WriteLine("\t\t\t\"filename\": \"{0}\",", withExposedFilename);
                    metadataFile.WriteLine("\t\t\t\"start\": {0},", filesToWrite[fileIdx].start);
                    metadataFile.WriteLine("\t\t\t\"end\": {0},", filesToWrite[fileIdx].end);
                    metadataFile.WriteLine("\t\t\t\"audio\": {0}", (filesToWrite[fileIdx].audio ? 1 : 0));

                    // Every entry except the last ends with a comma, keeping the array valid JSON.
                    if (fileIdx < filesToWrite.Count - 1)
                    {
                        metadataFile.WriteLine("\t\t},");
                    }
                    else
                    {
                        metadataFile.WriteLine("\t\t}");
                    }
                }

                metadataFile.WriteLine("\t],");
                metadataFile.WriteLine("\t\"remote_package_size\": {0},", totalSize);
                // A new GUID on every run, so two packages built from the same files still get
                // different ids.
                metadataFile.WriteLine("\t\"package_uuid\": \"{0}\"", Guid.NewGuid());
                metadataFile.WriteLine("}");

                metadataFile.Close();
            }
        }
    }
}
