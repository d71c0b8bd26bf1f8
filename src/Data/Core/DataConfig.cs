/*
 * Gives the connection settings for the configuration entry named by name_connectionStrings, and
 * swaps in the constructor's connection string when one was given.
 */
using System.Configuration;

namespace data.sql.v1.Core
{
    public class DataConfig
    {
        public class Server
        {
            public string name_connectionStrings = "SRVSQL";
            public string _transactField = "script";
            public string _transactRules = "dbo";
            string connectionString;

            public Server(string connectionString)
            {
                this.connectionString = connectionString;
            }

            public ConnectionStringSettings Settings
            {
                get
                {
                    var config = ConfigurationManager.ConnectionStrings[name_connectionStrings];
                    // With a null or empty string the configured entry is returned as is;
                    // otherwise that entry must exist, because its provider name is copied into
                    // the new settings.
                    return string.IsNullOrEmpty(connectionString) ? config : new ConnectionStringSettings(name_connectionStrings, connectionString, config.ProviderName);
                }
            }
        }
    }
}
