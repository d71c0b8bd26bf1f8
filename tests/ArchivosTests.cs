/*
 * Integration tests for ServiceFiles against the real database. They cover storage in the
 * database, in a local folder and in a blob, as well as download, remove, zipped batch download
 * and saving to a temporary folder. Where a file was stored is checked by reading its W_ARCHIVO
 * row through Db. Tests that switch the uselocal or useblob settings reset them in finally blocks,
 * because the settings are process-wide and later tests expect the defaults.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using domain.files;
using Xunit;

namespace tests
{
    public class ArchivosTests
    {
        /// <summary>
        /// One payload shared by every test, compared byte for byte after each round trip.
        /// </summary>
        static readonly byte[] datos = Encoding.UTF8.GetBytes("contenido del archivo");

        [Fact]
        public void UploadEnBaseDeDatosYDownload()
        {
            var subido = ServiceFiles.Upload(datos, "nota.txt", "obs");
            // With default settings the bytes must sit in the ARCHIVO column itself.
            var fila = Db.Query($"SELECT * FROM W_ARCHIVO WHERE C_ARCHIVO='{subido.token}'").result.rows[0];
            Assert.Equal(datos, (byte[])fila["ARCHIVO"]);

            var bajado = ServiceFiles.Download(subido.token);
            Assert.Equal(datos, bajado.content);
            Assert.Equal("nota.txt", bajado.nameFile);
        }

        [Fact]
        public void UploadDesdeRutaBorraElOriginal()
        {
            var ruta = Path.GetTempFileName();
            File.WriteAllBytes(ruta, datos);
            // With DeleteAfter the source file is removed, so the second upload of the same path
            // must fail with the "does not exist" message.
            var subido = ServiceFiles.Upload(ruta, DeleteAfter: true);
            Assert.False(File.Exists(ruta));
            Assert.Equal(datos, ServiceFiles.Download(subido.token).content);

            var error = Assert.Throws<Exception>(() => ServiceFiles.Upload(ruta));
            Assert.Equal("El archivo que intenta subir no existe", error.Message);
        }

        [Fact]
        public void UploadEnCarpetaLocal()
        {
            // ForceSaveLocal writes to disk whatever the settings say. With SaveTemporal "*" the
            // file lands two folders below a folder named Temporal, which the next assertion
            // checks through the grandparent directory.
            var temporal = ServiceFiles.Upload(datos, "local.txt", ForceSaveLocal: true, SaveTemporal: "*");
            var ruta = (string)Db.Query($"SELECT * FROM W_ARCHIVO WHERE C_ARCHIVO='{temporal.token}'").result.rows[0]["PATH_LOCAL"];
            Assert.Equal("Temporal", Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(ruta))));
            Assert.Equal(datos, File.ReadAllBytes(ruta));
            Assert.Equal("local.txt", ServiceFiles.Download(temporal.token).nameFile);

            // This switches local storage on for every later upload in the process, hence the
            // reset in finally.
            Db.Setting("uselocal", "true");
            try
            {
                var subido = ServiceFiles.Upload(datos, "config.txt");
                // The stored name only has to end in "_config.txt", so the upload adds a prefix of
                // its own.
                Assert.EndsWith("_config.txt", subido.nameFile);
                Assert.Equal(datos, ServiceFiles.Download(subido.token).content);
                // A name that climbs out of the folder with "../" is rejected.
                var error = Assert.Throws<Exception>(() => ServiceFiles.Upload(datos, "../fuera.txt", SaveTemporal: "*"));
                Assert.StartsWith("El nombre del archivo no es válido", error.Message);
            }
            finally
            {
                Db.Setting("uselocal", "false");
            }
        }

        [Fact]
        public void UploadEnBlob()
        {
            Db.Setting("useblob", "true");
            try
            {
                var subido = ServiceFiles.Upload(datos, "blob.txt", NameContainer: "Pruebas");
                var url = (string)Db.Query($"SELECT * FROM W_ARCHIVO WHERE C_ARCHIVO='{subido.token}'").result.rows[0]["URL_BLOB"];
                Assert.Equal(subido.blobUrl, url);
                // In this setup the blob URL is a file URI, so LocalPath reads the stored bytes
                // straight from disk.
                Assert.Equal(datos, File.ReadAllBytes(new Uri(url).LocalPath));
                Assert.Equal(datos, ServiceFiles.Download(subido.token).content);

                // WHERE false copies the columns of W_ARCHIVO with no rows. The inserted row fills
                // only URL_BLOB, so downloading from this table must take the blob branch.
                Db.Run("CREATE TABLE IF NOT EXISTS W_ARCHIVO_BLOB AS SELECT * FROM W_ARCHIVO WHERE false");
                Db.Run($"INSERT INTO W_ARCHIVO_BLOB (C_ARCHIVO, NOMBRE_ARCHIVO, URL_BLOB) VALUES ('{subido.token}', 'blob.txt', '{url}')");
                Assert.Equal(datos, ServiceFiles.Download(subido.token, "SRVSQL_FILE", "W_ARCHIVO_BLOB").content);
            }
            finally
            {
                Db.Setting("useblob", "false");
            }
        }

        [Fact]
        public void RemoveBorraElArchivo()
        {
            var subido = ServiceFiles.Upload(datos, "borrar.txt");
            ServiceFiles.Remove(subido.token);
            // Once removed, the token no longer resolves and Download throws.
            Assert.Throws<Exception>(() => ServiceFiles.Download(subido.token));
        }

        [Fact]
        public void DownloadBackupComprimeLosArchivos()
        {
            var uno = ServiceFiles.Upload(datos, "uno.txt");
            var dos = ServiceFiles.Upload(Encoding.UTF8.GetBytes("dos"), "dos.txt");
            var lote = Guid.NewGuid().ToString();
            // Two rows link one fresh batch id to both tokens, so the backup for that id must hold
            // exactly these two files.
            Db.Run($"INSERT INTO W_ARCHIVO_DOWNLOAD VALUES ('{lote}','{uno.token}'), ('{lote}','{dos.token}')");

            var zip = new ZipArchive(ServiceFiles.DownloadBackup(lote).GetStream());
            // Entry names are sorted because the zip order is not asserted.
            Assert.Equal(new[] { "dos.txt", "uno.txt" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
            Assert.Equal("dos", new StreamReader(zip.GetEntry("dos.txt").Open()).ReadToEnd());

            var error = Assert.Throws<Exception>(() => ServiceFiles.DownloadBackup("no-existe"));
            Assert.Equal("No existen archivos para descargar.", error.Message);
        }

        [Fact]
        public void SaveTemporalDelArchivoDescargado()
        {
            var bajado = ServiceFiles.Download(ServiceFiles.Upload(datos, "temporal.txt").token);
            var ruta = bajado.SaveTemporal();
            Assert.Equal(datos, File.ReadAllBytes(ruta));
            Assert.Equal("Temporal", Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(ruta))));

            bajado.nameFile = "../fuera.txt";
            // SaveTemporal applies the same name check as upload when nameFile is changed
            // afterwards.
            var error = Assert.Throws<Exception>(() => bajado.SaveTemporal());
            Assert.Equal("El nombre del archivo no es válido", error.Message);
        }
    }
}
