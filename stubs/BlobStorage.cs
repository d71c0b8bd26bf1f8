// Stand-in for Azure blob storage (Microsoft.WindowsAzure.StorageClient): containers are sub-folders of a local folder, blobs are files
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.WindowsAzure.StorageClient;

namespace Microsoft.WindowsAzure
{
    public class CloudStorageAccount(string folder)
    {
        public static CloudStorageAccount Parse(string connectionString) =>
            new(new Uri(connectionString.Split(';').First(p => p.StartsWith("BlobEndpoint=")).Substring(13)).LocalPath);

        public CloudBlobClient CreateCloudBlobClient() => new(folder);
    }
}

namespace Microsoft.WindowsAzure.StorageClient
{
    public class CloudBlobClient(string folder)
    {
        public CloudBlobContainer GetContainerReference(string name) => new(Path.Combine(folder, name));
    }

    public class CloudBlobContainer(string folder)
    {
        public void CreateIfNotExist() => Directory.CreateDirectory(folder);

        public IEnumerable<CloudBlob> ListBlobs() => Directory.GetFiles(folder).Select(f => new CloudBlob(f));

        public CloudBlob GetBlobReference(string name) => new(Path.Combine(folder, name));
    }

    public class CloudBlob(string path)
    {
        public Uri Uri { get; } = new(path);

        /// <summary>
        /// The options argument and its Timeout are ignored here, whereas the storage client
        /// applies them to the upload request; the bytes are simply written to a local file.
        /// </summary>
        public void UploadByteArray(byte[] content, BlobRequestOptions options = null) => File.WriteAllBytes(path, content);
    }

    public class BlobRequestOptions
    {
        public TimeSpan Timeout { get; set; }
    }
}
