/*
 * Holds a stored or retrieved file. Token, size, name and blob URL are serialized. The raw bytes
 * are left out of serialization and can be written to a temporary folder or read as a stream.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace domain.files
{
    public class FileResult
    {
        [DataMember]
        public string token = "";
        [DataMember]
        public double length = 0;
        [DataMember]
        public string nameFile = "";
        [DataMember]
        public string blobUrl = "";
        [IgnoreDataMember]
        public byte[] content;

        public string SaveTemporal()
        {
            // Each call makes a new GUID folder under Temporal, so files with the same name never
            // overwrite each other.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temporal", Guid.NewGuid().ToString());
            if (!Directory.Exists(path)) { Directory.CreateDirectory(path); }
            string PathFileTemporal = Path.Combine(path, this.nameFile);
            string fullFolder = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Rejects names such as "..\x" that resolve outside the new folder. The trailing
            // separator stops a sibling folder whose name starts with the same text from passing.
            if (!Path.GetFullPath(PathFileTemporal).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("El nombre del archivo no es válido");
            }
            File.WriteAllBytes(PathFileTemporal, this.content);
            return PathFileTemporal;
        }

        public MemoryStream GetStream()
        {
            return new MemoryStream(this.content);
        }
    }
}
