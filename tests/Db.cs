/*
 * Shared database helpers for the tests: queries and commands that fail the test on any error, and
 * an in-memory override of appSettings.
 */
using System.Configuration;
using System.Reflection;
using data.sql.v1.Core;
using data.sql.v1.DB;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    static class Db
    {
        /// <summary>
        /// Every helper call goes through this one DataSQL, built from an empty server name.
        /// </summary>
        static readonly DataSQL sql = new DataSQL(new DataConfig.Server(""));

        public static DBResponse Query(string query)
        {
            var response = sql.RunQuery(query);
            Assert.Empty(response.Errors);
            return response;
        }

        public static void Run(string command)
        {
            Assert.Empty(sql.RunCommand(command).Errors);
        }

        public static void Setting(string key, string value)
        {
            // Reaches the non-public configuration object behind ConfigurationManager, so that
            // code reading appSettings sees the new value with no file written.
            var system = typeof(ConfigurationManager).GetProperty("ConfigurationSystem", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var config = (Configuration)system.GetType().GetProperty("Configuration", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(system);
            // The key must already exist, because a missing key makes the indexer yield null and
            // this line throw.
            config.AppSettings.Settings[key].Value = value;
        }
    }
}
