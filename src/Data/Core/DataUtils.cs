/*
 * Looks up stored files by their C_ARCHIVO token in a table on a named connection. For each call
 * it builds a fresh DataSQL and turns database errors or a missing row into exceptions.
 * DownloadFile fills the content from the first source that has it: the ARCHIVO column, then the
 * local path, then the blob URL. RemoveFile deletes the row and then the local file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using data.sql.v1.DB;

namespace data.sql.v1.Core
{
    public static class DataUtils
    {
        public static DBFileResult DownloadFile(string token, string connectionName, string table)
        {
            var row = FindFile(token, connectionName, table);
            var result = new DBFileResult
            {
                token = token,
                nameFile = (string)row["NOMBRE_ARCHIVO"],
                blobUrl = (string)row["URL_BLOB"]
            };
            // Execute maps DBNull to null, so an empty ARCHIVO column fails this test and the next
            // source is tried. A row with neither ARCHIVO nor PATH_LOCAL is downloaded from
            // URL_BLOB.
            if (row["ARCHIVO"] != null)
            {
                result.content = (byte[])row["ARCHIVO"];
            }
            else if (!string.IsNullOrEmpty((string)row["PATH_LOCAL"]))
            {
                result.content = File.ReadAllBytes((string)row["PATH_LOCAL"]);
            }
            else
            {
                using (var client = new WebClient())
                {
                    result.content = client.DownloadData(result.blobUrl);
                }
            }
            result.length = result.content.Length;
            return result;
        }

        public static void RemoveFile(string token, string connectionName, string table)
        {
            // The row is fetched first, so an unknown token throws before the delete, and
            // PATH_LOCAL is still known after the row is gone.
            var row = FindFile(token, connectionName, table);
            var response = Server(connectionName).RunCommand(string.Format("DELETE FROM {0} WHERE C_ARCHIVO = '{1}'", table, (token ?? "").Replace("'", "''")));
            if (response.Errors.Count > 0)
            {
                throw new Exception(response.Errors[0]);
            }
            if (File.Exists((string)row["PATH_LOCAL"]))
            {
                File.Delete((string)row["PATH_LOCAL"]);
            }
        }

        static Dictionary<string, object> FindFile(string token, string connectionName, string table)
        {
            // Single quotes are doubled before the token is placed inside the literal, so O'Brien
            // becomes 'O''Brien'. A null token becomes an empty string.
            var response = Server(connectionName).RunQuery(string.Format("SELECT * FROM {0} WHERE C_ARCHIVO = '{1}'", table, (token ?? "").Replace("'", "''")));
            if (response.Errors.Count > 0)
            {
                throw new Exception(response.Errors[0]);
            }
            if (response.result.rowsCount == 0)
            {
                throw new Exception("El archivo que intenta descargar no existe.");
            }
            return response.result.rows[0];
        }

        static DataSQL Server(string connectionName)
        {
            // A new DataSQL is created for each call, set up only by the connection name.
            return new DataSQL(new DataConfig.Server("") { name_connectionStrings = connectionName });
        }
    }
}
