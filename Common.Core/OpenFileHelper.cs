using System.Diagnostics;
using System.IO;

namespace Common.Core
{
    public static class OpenFileHelper
    {
        public static void Save(string file, BinaryFile binaryFile)
        {
            using (var writer = new BinaryWriter(File.Create(file)))
            {
                writer.Write(binaryFile.Path);
            }
        }

        /// <summary>
        /// Returns null when the file doesn't exist yet.
        /// </summary>
        public static BinaryFile Load(string file)
        {
            if (!File.Exists(file))
            {
                return null;
            }
            using (var reader = new BinaryReader(File.OpenRead(file)))
            {
                return new BinaryFile { Path = reader.ReadString() };
            }
        }

        /// <summary>
        /// Opens Explorer at the file's folder with the file selected.
        /// </summary>
        public static void OpenFileLocation(string file)
        {
            Process.Start("explorer.exe", $"/select,\"{file}\"");
        }
    }
}
