/*
 * Carries a file's bytes with its name, length, token and blob URL; GetStream wraps those bytes in
 * a new MemoryStream.
 */
using System.IO;

namespace data.sql.v1.DB
{
    public class DBFileResult
    {
        public byte[] content;
        public string nameFile;
        public double length;
        public string token;
        public string blobUrl;

        public MemoryStream GetStream()
        {
            return new MemoryStream(content);
        }
    }
}
