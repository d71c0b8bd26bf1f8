/*
 * Tests the staging flow of MasiveFiles, which adds files, saves them to W_ARCHIVO_MASIVO,
 * processes them into W_ARCHIVO and cleans the staging table. It also tests ServiceMasive building
 * an Excel template from MASIVO_DETALLE and marking a process row in MASIVO_PROCESO.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using domain.files;
using Xunit;

namespace tests
{
    public class MasivosTests
    {
        /// <summary>
        /// Counts through rowsCount, since Execute loads every matching row.
        /// </summary>
        static int Contar(string tabla, string condicion = "1=1")
        {
            return Db.Query($"SELECT * FROM {tabla} WHERE {condicion}").result.rowsCount;
        }

        [Fact]
        public void MasiveFilesCargaYRegistraLosArchivos()
        {
            var ruta = Path.Combine(Path.GetTempPath(), "masivo-ruta.txt");
            File.WriteAllText(ruta, "desde ruta");
            var masivo = new MasiveFiles();
            masivo.AddFile(Encoding.UTF8.GetBytes("desde bytes"), "masivo-bytes.txt", "obs");
            // The file comes from a path but is registered under a different name.
            masivo.AddFile(ruta, "masivo-nombre.txt");
            Assert.True(masivo.SaveFiles());
            // Expects exactly the two staged files, so the staging table must start empty.
            Assert.Equal(2, Contar("W_ARCHIVO_MASIVO"));

            Assert.True(masivo.ProcessFiles());
            // The newest token comes first, since earlier runs may have left rows with the same
            // name.
            var fila = Db.Query("SELECT * FROM W_ARCHIVO WHERE NOMBRE_ARCHIVO='masivo-nombre.txt' ORDER BY C_ARCHIVO DESC").result.rows[0];
            Assert.Equal("desde ruta", Encoding.UTF8.GetString((byte[])fila["ARCHIVO"]));
            Assert.Equal("desde ruta", Encoding.UTF8.GetString(ServiceFiles.Download((string)fila["C_ARCHIVO"]).content));

            masivo.CleanFiles();
            // CleanFiles empties the staging table.
            Assert.Equal(0, Contar("W_ARCHIVO_MASIVO"));
        }

        [Fact]
        public void ProcessFilesConErrorLlenaErrores()
        {
            var masivo = new MasiveFiles();
            // A null name still stages, but processing then fails and the messages are collected
            // in _ErrProcessFiles.
            masivo.AddFile(new byte[] { 1 }, null);
            Assert.True(masivo.SaveFiles());
            Assert.False(masivo.ProcessFiles());
            Assert.NotEmpty(masivo._ErrProcessFiles);
            // Saving with nothing added returns false.
            Assert.False(new MasiveFiles().SaveFiles());
        }

        [Fact]
        public void DownloadTemplateArmaLaPlantilla()
        {
            // A SQL function that gives one code and sede row for the given empresa. It is the
            // list source for the SEDE column.
            Db.Run("CREATE OR REPLACE FUNCTION dbo.test_lista_sedes(empresa text) RETURNS TABLE (codigo text, sede text) AS $$ SELECT empresa, 'Sede ' || empresa $$ LANGUAGE sql");
            Db.Run("DELETE FROM MASIVO_DETALLE WHERE C_MASIVO='M1'");
            // DNI and SEDE are marked '*' and BAJA is not. SEDE names the list function and a JSON
            // argument map.
            Db.Run("INSERT INTO MASIVO_DETALLE VALUES ('M1','DNI','*','',''), ('M1','SEDE','*','test_lista_sedes','{\"empresa\":\"Empresa\"}'), ('M1','BAJA','','','')");

            var plantilla = ServiceMasive.DownloadTemplate("M1", "plantilla.xlsx", "E01");
            var libro = new XLWorkbook(plantilla.SaveTemporal());
            Assert.Equal(new[] { "Data", "SEDE" }, libro.Worksheets.Select(h => h.Name));
            Assert.Equal("DNI", libro.Worksheet("Data").Cell(1, 1).GetString());
            Assert.Equal("SEDE", libro.Worksheet("Data").Cell(1, 2).GetString());
            // Only the '*' columns appear in the Data sheet, so the third header cell stays empty.
            Assert.True(libro.Worksheet("Data").Cell(1, 3).IsEmpty());
            // "Sede E01" shows that the company passed to DownloadTemplate reached the list
            // function.
            Assert.Equal("Sede E01", libro.Worksheet("SEDE").Cell(2, 2).GetString());

            var error = Assert.Throws<Exception>(() => ServiceMasive.DownloadTemplate("NO-EXISTE"));
            Assert.Equal("El masivo que intenta recuperar no existe.", error.Message);
        }

        [Fact]
        public void ProcessTemplateMarcaElProceso()
        {
            Db.Run("DELETE FROM MASIVO_PROCESO WHERE C_EMPRESA='E01'");
            Db.Run("INSERT INTO MASIVO_PROCESO (C_EMPRESA, C_MASIVO_PROCESO, C_MASIVO) VALUES ('E01','P1','M1')");
            // Processing sets IND_ESTADO to "P" and fills FEC_INI_PROCESO.
            ServiceMasive.ProcessTemplate("E01", "P1");
            var fila = Db.Query("SELECT * FROM MASIVO_PROCESO WHERE C_EMPRESA='E01' AND C_MASIVO_PROCESO='P1'").result.rows[0];
            Assert.Equal("P", fila["IND_ESTADO"]);
            Assert.NotNull(fila["FEC_INI_PROCESO"]);
        }
    }
}
