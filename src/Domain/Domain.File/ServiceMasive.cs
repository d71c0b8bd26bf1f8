/*
 * Produces and tracks workbooks for bulk loads. DownloadTemplate reads the MASIVO_DETALLE rows for
 * a bulk code and turns each active row into a column of a Data sheet. It adds one extra sheet per
 * column whose script returns without errors, then returns the saved workbook in a MasiveResult.
 * MasiveResult carries the bytes together with a name and a fresh GUID token, and can write them
 * to a new folder under Temporal. ProcessTemplate marks a MASIVO_PROCESO row as P with its start
 * time, then runs the gbl_obtener_estructura_masivo script, throwing on the first error from
 * either step.
 */
using ClosedXML.Excel;
using data.sql.v1.Core;
using data.sql.v1.DB;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.Serialization;

namespace domain.files
{
    /// <summary>
    /// The bytes are marked to be ignored by data-contract serialization, so only length, token and
    /// nameFile travel with a serialized result.
    /// </summary>
    public class MasiveResult
    {
        [DataMember]
        public double length;
        [DataMember]
        public string token = Guid.NewGuid().ToString();
        [IgnoreDataMember]
        public byte[] content;
        [DataMember]
        public string nameFile = "";


        public string SaveTemporal()
        {
            // Each call creates a new GUID-named folder under Temporal in the application base
            // directory, writes nameFile inside it and returns the full file path.
            string nombreArchivoTemp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temporal", Guid.NewGuid().ToString());
            if (!Directory.Exists(nombreArchivoTemp))
            {
                Directory.CreateDirectory(nombreArchivoTemp);
            }

            var filePath = Path.Combine(nombreArchivoTemp, nameFile);
            File.WriteAllBytes(filePath, content);
            return filePath;
        }

        public MemoryStream GetStream()
        {
            return new MemoryStream(this.content);
        }
    }

    public class ServiceMasive
    {
        public static MasiveResult DownloadTemplate(string CodigoMasivo, string NombreMasivo = "plantilla.xlsx", string Empresa = "")
        {
            try
            {
                var result = new MasiveResult
                {
                    nameFile = NombreMasivo
                };
                var DataSrv = new DataSQL(new DataConfig.Server(""));
                // Quotes in the code are doubled and a null code becomes empty. If no rows come
                // back, the bulk definition is reported as missing.
                var dataDetail = DataSrv.RunQuery(string.Format("SELECT * FROM MASIVO_DETALLE WHERE C_MASIVO='{0}'", (CodigoMasivo ?? "").Replace("'", "''")), null, CommandType.Text);

                if (dataDetail.result.rowsCount == 0)
                {
                    throw new Exception("El masivo que intenta recuperar no existe.");
                }

                var dtHeader = new DataTable();

                var tablasRef = new Dictionary<String, DataTable>();

                foreach (Dictionary<string, object> row in dataDetail.result.rows)
                {
                    // Only rows with IND_ESTADO '*' contribute. NOMBRE_COLUMNA must be unique
                    // among them, because both the DataTable column collection and the sheet
                    // dictionary reject duplicates.
                    if ((string)row["IND_ESTADO"] == "*")
                    {
                        dtHeader.Columns.Add(new DataColumn((string)row["NOMBRE_COLUMNA"]));
                        var NombreScript = (string)row["NOM_SCRIPT"];

                        if (NombreScript.Length > 0)
                        {
                            var objProcedure = new DBRequest
                            {
                                items = new List<DBRequest.ItemDBRequest> {
                                new DBRequest.ItemDBRequest {
                                         name="script",
                                        value= NombreScript
                                }
                            }
                            };

                            var ParamsProcedure = ((string)row["PARAMETROS"]);

                            if (ParamsProcedure.Length > 0)
                            {
                                // PARAMETROS is a JSON object of script parameters. A value equal
                                // to the text Empresa is replaced by the Empresa argument, so
                                // {"emp":"Empresa"} sends the caller's company code as emp.
                                var parametros = JsonConvert.DeserializeObject<Dictionary<string, Object>>(ParamsProcedure);
                                foreach (var itemParam in parametros)
                                {
                                    if (itemParam.Value.ToString().Equals("Empresa"))
                                    {
                                        objProcedure.add_item(itemParam.Key, Empresa);
                                        continue;
                                    }
                                    objProcedure.add_item(itemParam.Key, itemParam.Value);
                                }
                            }
                            var dataProcedure = DataSrv.RunQuery(objProcedure, DataSrv.ConfigServer._transactRules, DataSrv.ConfigServer._transactField, 1);
                            // A script that reports errors is skipped without notice: its column
                            // stays in Data but gets no reference sheet.
                            if (dataProcedure.Errors.Count == 0)
                            {
                                tablasRef.Add((string)row["NOMBRE_COLUMNA"], dataProcedure.result.tableOrigin);
                            }
                        }
                    }
                }

                var fileExcel = new XLWorkbook();
                // Data is the first sheet, followed by one sheet per reference table, each named
                // after its column.
                var sheet = fileExcel.Worksheets.Add(dtHeader, "Data");
                foreach (KeyValuePair<String, DataTable> tabla in tablasRef)
                {
                    fileExcel.Worksheets.Add(tabla.Value, tabla.Key);
                }
                var memory = new MemoryStream();

                fileExcel.SaveAs(memory);
                result.content = memory.ToArray();
                result.length = result.content.Length;
                return result;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        public static void ProcessTemplate(string CodigoEmpresa, string CodigoProceso)
        {
            DataSQL dataSql = new DataSQL(new DataConfig.Server(""));
            // Marks the process row matching both company and process code as P and stamps
            // FEC_INI_PROCESO with the local time before the structure script runs.
            var estado = dataSql.UpdateData(new DBRequest
            {
                type = 2,
                table = "MASIVO_PROCESO",
                condition = string.Format("C_EMPRESA='{0}' and C_MASIVO_PROCESO='{1}'", (CodigoEmpresa ?? "").Replace("'", "''"), (CodigoProceso ?? "").Replace("'", "''")),
                items = new List<DBRequest.ItemDBRequest> {
                    new DBRequest.ItemDBRequest { name = "C_EMPRESA",           value= CodigoEmpresa},
                    new DBRequest.ItemDBRequest { name = "C_MASIVO_PROCESO",    value= CodigoProceso},
                    new DBRequest.ItemDBRequest { name = "IND_ESTADO",          value= "P"},
                    new DBRequest.ItemDBRequest { name = "FEC_INI_PROCESO",     value= DateTime.Now},
                }
            });
            if (estado.Errors.Count > 0)
            {
                throw new Exception(estado.Errors[0]);
            }

            var objProcedure = new DBRequest
            {
                items = new List<DBRequest.ItemDBRequest> {
                    new DBRequest.ItemDBRequest {
                        name="script", value= "gbl_obtener_estructura_masivo"
                    },
                    new DBRequest.ItemDBRequest {
                        name="masivo", value= CodigoProceso
                    }
                }
            };

            // Only the error list of this call is checked, and any error stops processing with its
            // first message.
            var proceso = dataSql.RunQuery(objProcedure, dataSql.ConfigServer._transactRules, dataSql.ConfigServer._transactField, 1);
            if (proceso.Errors.Count > 0)
            {
                throw new Exception(proceso.Errors[0]);
            }

        }
    }
}
