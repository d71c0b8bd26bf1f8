/*
 * Holds a generated document, named by default as a random GUID with a .pdf extension. The html,
 * data and content fields are kept out of serialization. The bytes can be written to a temporary
 * path or read as a stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace domain.files
{
    public class FormatResult
    {
        [DataMember]
        public string token = "";
        [DataMember]
        public double length = 0;
        [DataMember]
        public string nombre_archivo = Guid.NewGuid().ToString() + ".pdf";
        [IgnoreDataMember]
        public string html;
        [IgnoreDataMember]
        public byte[] content = null;
        [IgnoreDataMember]
        public Dictionary<string, object> data;

        /// <summary>
        /// Each call creates a new GUID folder under Temporal, so two calls return different paths.
        /// SaveTemporal uses it to pick where it writes.
        /// </summary>
        public string NameFileTemporal()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temporal", Guid.NewGuid().ToString());
            if (!Directory.Exists(path)) { Directory.CreateDirectory(path); }
            string PathFileTemporal = Path.Combine(path, this.nombre_archivo);
            return PathFileTemporal;
        }

        public string SaveTemporal()
        {
            var PathFileTemporal = NameFileTemporal();
            File.WriteAllBytes(PathFileTemporal, this.content);
            return PathFileTemporal;
        }

        public MemoryStream GetStream()
        {
            // content starts as null, and the MemoryStream constructor throws on null, so content
            // must be set before this is called.
            return new MemoryStream(this.content);
        }
    }

}
