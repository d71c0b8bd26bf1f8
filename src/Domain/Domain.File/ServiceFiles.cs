/*
 * Stores files and records each one as a row in a database table, then gets them back by token.
 * Upload puts the bytes in a dated local folder, in an Azure blob container or in the database
 * column. ForceSaveLocal or the uselocal setting wins over useblob, and the database column is
 * used when neither applies. The generated row id becomes the token. Download gets one file
 * through DataUtils, DownloadBackup zips every file listed under a download code, and Remove
 * deletes by token.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;

using data.sql.v1.Core;
using data.sql.v1.DB;

using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;

namespace domain.files
{
    public static class ServiceFiles
    {
        public static FileResult Upload(
            string FilePath,
            string FileObs = "",
            string NameContainer = "Archivos-Temporal",
            bool DeleteAfter = false,
            bool ForceSaveLocal = false,
            string SaveTemporal = "&",
            string DestinoDB = "SRVSQL_FILE",
            string DestinoTable = "W_ARCHIVO"
            )
        {
            // A missing path throws before anything is uploaded.
            if (!File.Exists(FilePath))
            {
                throw new Exception("El archivo que intenta subir no existe");
            }
            var FileData = File.ReadAllBytes(FilePath);

            // Only the file name, without folders, is stored. CodigoFormato is not passed, so it
            // stays null.
            FileResult result = Upload(
                FileData,
                Path.GetFileName(FilePath),
                FileObs: FileObs,
                NameContainer: NameContainer,
                ForceSaveLocal: ForceSaveLocal,
                SaveTemporal: SaveTemporal,
                DestinoDB: DestinoDB,
                DestinoTable: DestinoTable
                );

            // The source file is deleted only after the upload returns. If the upload throws, the
            // file stays.
            if (DeleteAfter) { File.Delete(FilePath); }

            return result;
        }

        public static FileResult Upload(
            byte[] FileData,
            string FileName,
            string FileObs = "",
            string CodigoFormato = null,
            string NameContainer = "Sin-Asignar",
            bool ForceSaveLocal = false,
            string SaveTemporal = "&",
            string DestinoDB = "SRVSQL_FILE",
            string DestinoTable = "W_ARCHIVO")
        {
            // The result is filled only after the row is inserted. Every failure is rethrown.
            FileResult response = new FileResult();

            try
            {
                //Conexion
                DataConfig.Server dbServer = new DataConfig.Server("") { name_connectionStrings = DestinoDB };
                DataSQL dbSQL = new DataSQL(dbServer);

                DBRequest FileReLoad = new DBRequest
                {
                    type = DBRequest.TYPE_INSERT,
                    table = DestinoTable,
                    items = new List<DBRequest.ItemDBRequest> {
                        new DBRequest.ItemDBRequest{
                            // C_ARCHIVO is left empty here. The GetQueryId action fills it by
                            // running a correlative script.
                            name = "C_ARCHIVO",
                            value = "",
                            action= new DBRequest.ItemDBAction{
                                name = "GetQueryId",
                                args= new List<DBRequest.ItemDBRequest>{
                                    new DBRequest.ItemDBRequest { name    = "script", value = "gbl_generar_correlativo_servicio_archivos" },
                                    new DBRequest.ItemDBRequest { name    = "column", value = "CodigoArchivo" }
                                }
                            }
                        },
                        new DBRequest.ItemDBRequest{ name = "NOMBRE_ARCHIVO", value = FileName },
                        new DBRequest.ItemDBRequest{ name = "TAMANIO", value = FileData.Length },
                        new DBRequest.ItemDBRequest{ name = "FEC_INI_CARGA", value = DateTime.Now },
                        new DBRequest.ItemDBRequest{ name = "OBSERVACIONES", value = FileObs },
                        new DBRequest.ItemDBRequest{ name = "C_FORMATO", value = CodigoFormato },
                        new DBRequest.ItemDBRequest{ name = "IND_TEMPORAL", value = SaveTemporal },
                        new DBRequest.ItemDBRequest{ name = "SITE_REF", value = NameContainer }
                    }
                };

                //UPLOAD DATA    
                bool UseBLOB = Convert.ToBoolean(ConfigurationManager.AppSettings["useblob"]);
                // Settings are read on every call. A missing useblob or uselocal converts to
                // false, but any text that is not a boolean makes Convert.ToBoolean throw.
                string BlobServer = ConfigurationManager.AppSettings["serverblob"];
                bool UseLocal = Convert.ToBoolean(ConfigurationManager.AppSettings["uselocal"]);
                string LocalPath = ConfigurationManager.AppSettings["pathfileslocal"];

                // Local storage wins even when useblob is also true.
                if (ForceSaveLocal || UseLocal)
                {
                    // Files go into a year-month folder under pathfileslocal.
                    string root = Path.Combine(LocalPath, DateTime.Now.ToString("yyyy-MM"));
                    // "*" marks a temporary upload: it keeps its name inside a GUID folder under
                    // Temporal. Any other file name gets a day-and-time prefix, and that prefixed
                    // name is what the result returns.
                    if (SaveTemporal == "*")
                    {
                        root = Path.Combine(root, "Temporal", Guid.NewGuid().ToString());
                    }
                    else
                    {
                        FileName = DateTime.Now.ToString("dd_HHmmss") + "_" + FileName;
                    }

                    var PathFile = Path.Combine(root, FileName);
                    // The name is checked before any directory is created, so a name that escapes
                    // root creates nothing.
                    if (!IsInsideFolder(PathFile, root))
                    {
                        throw new Exception("El nombre del archivo no es válido");
                    }
                    if (!Directory.Exists(root)) { Directory.CreateDirectory(root); }
                    File.WriteAllBytes(PathFile, FileData);
                    FileReLoad.add_item("PATH_LOCAL", PathFile);
                }
                else if (UseBLOB)
                {
                    CloudStorageAccount BlobAccount = CloudStorageAccount.Parse(BlobServer);
                    CloudBlobClient BlobClient = BlobAccount.CreateCloudBlobClient();

                    //Busco/Creo el bloc            
                    CloudBlobContainer BlobContainer = BlobClient.GetContainerReference(string.Format("{0}-{1}", NameContainer, DateTime.Now.ToString("MMyyyy")).ToLower());
                    // The container name is NameContainer plus month and year, lower-cased because
                    // Azure container names must be lower case. The container is created on first
                    // use.
                    BlobContainer.CreateIfNotExist();

                    //Creo el nombre del archivo
                    int correlativoLocal = BlobContainer.ListBlobs().Count() + 1;
                    string ext = Path.GetExtension(FileName);
                    string guid = Guid.NewGuid().ToString();
                    // The blob name joins the day and time, the number of blobs already in the
                    // container plus one, a GUID and the original extension. The original name is
                    // dropped, and the GUID keeps names apart even when two uploads count the same
                    // number.
                    string newFileName = string.Format("{0}-{1}-{2}{3}", DateTime.Now.ToString("dd-HHmmss"), correlativoLocal, guid, ext);

                    //Subo el archivo a BLOB
                    CloudBlob blob = BlobContainer.GetBlobReference(newFileName);
                    // Large uploads get a 20-minute timeout.
                    blob.UploadByteArray(FileData,
                        options:
                            new BlobRequestOptions
                            {
                                Timeout = TimeSpan.FromMinutes(20)
                            }
                    );

                    //Agrego el URL del BLOB
                    FileReLoad.add_item("URL_BLOB", blob.Uri.AbsoluteUri);
                    // blobUrl is set only on this branch. It stays "" for local and database
                    // storage.
                    response.blobUrl = blob.Uri.AbsoluteUri;
                }
                else
                {
                    //Agrego el archivo a base datos
                    FileReLoad.add_item("ARCHIVO", FileData, "file");
                }

                // The end time is taken after the bytes are stored, so the two timestamps cover
                // the transfer.
                FileReLoad.add_item("FEC_FIN_CARGA", DateTime.Now);
                DBResponse reqDone = dbSQL.InsertData(FileReLoad);

                // Only the first error is raised. Bytes already written to disk or blob are not
                // removed.
                if (reqDone.Errors.Count > 0)
                {
                    throw new Exception(reqDone.Errors[0]);
                }

                // The token is read back from the request item p1 once InsertData has run.
                response.token = FileReLoad.search_item_value("p1", FileReLoad.items).ToString();
                response.nameFile = FileName;
                response.length = FileData.Length;
                response.content = FileData;
            }
            catch (Exception ex)
            {
                // The rethrown exception carries the message and stack trace as text but not the
                // original exception type.
                throw new Exception(ex.Message + " - " + ex.StackTrace);
            }

            return response;
        }

        public static FileResult Download(
                string token,
                string DestinoDB = "SRVSQL_FILE",
                string DestinoTable = "W_ARCHIVO"
            )
        {
            FileResult response = new FileResult();

            try
            {
                // Lookup and retrieval are left to DataUtils. Here its fields are copied one by
                // one into a FileResult.
                DBFileResult FileResponse = DataUtils.DownloadFile(token, DestinoDB, DestinoTable);

                response.content = FileResponse.content;
                response.nameFile = FileResponse.nameFile;
                response.length = FileResponse.length;
                response.token = FileResponse.token;
                response.blobUrl = FileResponse.blobUrl;
            }
            catch (Exception ex)
            {
                // Only the message is kept. The original exception type and stack are lost.
                throw new Exception(ex.Message);
            }
            return response;
        }

        public static FileResult DownloadBackup(
                    string token,
                    string DestinoDB = "SRVSQL_FILE",
                    string DestinoTable = "W_ARCHIVO"
            )
        {
            FileResult response = new FileResult();

            try
            {
                DataSQL dbSQL = new DataSQL(new DataConfig.Server("") { name_connectionStrings = DestinoDB });
                // Single quotes are doubled so the token stays inside the SQL string literal, and
                // a null token becomes an empty string.
                string safeToken = (token ?? "").Replace("'", "''");
                DBResponse doc = dbSQL.RunQuery($"SELECT * FROM W_ARCHIVO_DOWNLOAD WHERE C_DOWNLOAD='{safeToken}'");
                List<DBFileResult> archivos = new List<DBFileResult>();
                if (doc.result.rows.Count > 0)
                {
                    foreach (Dictionary<string, object> row in doc.result.rows)
                    {
                        try
                        {
                            // Files that fail to download are skipped silently, so the zip can
                            // have fewer entries than listed rows.
                            var FileResponse = DataUtils.DownloadFile(row["C_ARCHIVO"].ToString(), DestinoDB, DestinoTable);
                            archivos.Add(FileResponse);
                        }
                        catch (Exception) { }
                    }

                    using (var compressedFileStream = new MemoryStream())
                    {
                        // leaveOpen is true so the memory stream outlives the archive. The archive
                        // must be disposed before ToArray so its central directory is written.
                        using (ZipArchive zipArchive = new ZipArchive(compressedFileStream, ZipArchiveMode.Create, true))
                        {
                            foreach (DBFileResult archivo in archivos)
                            {
                                // Entries are named by the stored file name, so two files with the
                                // same name become two entries with that name.
                                var zipEntry = zipArchive.CreateEntry(archivo.nameFile, System.IO.Compression.CompressionLevel.Optimal);

                                using (Stream entryStream = zipEntry.Open())
                                {
                                    archivo.GetStream().CopyTo(entryStream);
                                }
                            }
                        }

                        compressedFileStream.Position = 0;
                        var buffer = compressedFileStream.ToArray();
                        string nameBackup = "BackupExport-" + DateTime.Now.ToString("ddMMyyyyHHmm") + ".zip";

                        response.content = buffer;
                        response.nameFile = nameBackup;
                        response.length = buffer.Length;
                        response.token = token;
                        response.blobUrl = "";
                    }
                }
                else
                {
                    // No listed rows means no zip. The exception is caught below and rethrown with
                    // the same message.
                    throw new Exception("No existen archivos para descargar.");
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return response;
        }

        public static void Remove(string token)
        {
            // Always targets the SRVSQL_FILE connection and dbo.W_ARCHIVO, whatever table Upload
            // used.
            DataUtils.RemoveFile(token, "SRVSQL_FILE", "dbo.W_ARCHIVO");
        }

        private static bool IsInsideFolder(string path, string folder)
        {
            string fullPath = Path.GetFullPath(path);
            // The trailing separator keeps a folder from matching a sibling that shares its
            // prefix: folder "C:\a" rejects "C:\ab\x". The comparison ignores case.
            string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }
    }
}
