/*
 * Collects files in an in-memory DataTable whose columns mirror the W_ARCHIVO_MASIVO staging
 * table. SaveFiles bulk-writes that table, and ProcessFiles runs a database script that registers
 * what was staged. The constructor truncates the staging table, so calls go: construct, AddFile as
 * many times as needed, SaveFiles, then ProcessFiles. The staging table lives on the server, so a
 * new instance wipes rows another instance staged but has not processed yet.
 */
using System;
using System.Data;
using data.sql.v1.Core;
using data.sql.v1.DB;
using System.Collections.Generic;
using System.IO;

namespace domain.files
{
    public class MasiveFiles
    {
        DataTable _table;
        public string _tableName = "W_ARCHIVO_MASIVO";
        /// <summary>
        /// Every instance connects through the SRVSQL_FILE connection string.
        /// </summary>
        DataSQL _SQL = new DataSQL(new DataConfig.Server("") { name_connectionStrings = "SRVSQL_FILE" });
        /// <summary>
        /// Set only when ProcessFiles gets errors back.
        /// </summary>
        public List<string> _ErrProcessFiles = new List<string>();

        public MasiveFiles()
        {
            // Runs before the local table exists and empties the server-side staging table.
            CleanFiles();

            _table = new DataTable();
            _table.Columns.Add("C_ARCHIVO", typeof(string));
            _table.Columns.Add("NOMBRE_ARCHIVO", typeof(string));
            _table.Columns.Add("ARCHIVO", typeof(byte[]));
            _table.Columns.Add("OBSERVACIONES", typeof(string));
        }

        public void AddFile(byte[] FileData, string FileName, string Observacion = "")
        {
            var row = _table.NewRow();
            // C_ARCHIVO is the file's 1-based position in this batch: the first file is "1", the
            // second "2". The int is stored as text because the column is a string column.
            row["C_ARCHIVO"] = _table.Rows.Count + 1;
            row["NOMBRE_ARCHIVO"] = FileName;
            row["ARCHIVO"] = FileData;
            row["OBSERVACIONES"] = Observacion;
            _table.Rows.Add(row);
        }

        public void AddFile(string FilePath, string FileName)
        {
            // A missing path throws before anything is read or added.
            if (!File.Exists(FilePath))
            {
                throw new Exception("El archivo que intenta subir no existe");
            }
            var FileData = File.ReadAllBytes(FilePath);

            AddFile(FileData, FileName, "");
        }

        public bool SaveFiles()
        {
            // Returns false for an empty batch and for any reply from MasiveSaveData other than
            // "OK".
            if (_table.Rows.Count > 0)
            {
                string save = _SQL.MasiveSaveData(_tableName, _table, false);
                if (save == "OK")
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return false;
        }

        public bool ProcessFiles()
        {
            DBRequest requerimiento = new DBRequest
            {
                type = 4,
                items = new List<DBRequest.ItemDBRequest> {
                    new DBRequest.ItemDBRequest { name = "script", value = "gbl_registrar_archivos_masivos" }
                }
            };

            DBResponse response = _SQL.RunQuery(requerimiento, _SQL.ConfigServer._transactRules, _SQL.ConfigServer._transactField);

            // Errors are kept in _ErrProcessFiles so the caller can read why the script failed.
            if(response.Errors.Count > 0)
            {
                _ErrProcessFiles = response.Errors;
                return false;
            }

            return true;
        }

        public void CleanFiles()
        {
            _SQL.RunCommand("TRUNCATE TABLE W_ARCHIVO_MASIVO");
        }
    }
}
