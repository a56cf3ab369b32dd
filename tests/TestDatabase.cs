using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Welririx.Core;
using Welririx.Core.Data;
using Welririx.Core.Security;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welririx.CDR.BatchProcesses.Tests
{
    /// <summary>
    /// A database made from db/cdr.sql and db/example.sql, with a user signed in on it; the run log goes to
    /// one folder for the whole test process, as the loggers are made once.
    /// </summary>
    internal class TestDatabase
    {
        #region Fields

        private static readonly string _folder = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "cdr-journal-tests-" + Environment.ProcessId)).FullName;

        private readonly string _file = Path.Combine(_folder, Guid.NewGuid() + ".db");

        #endregion

        public TestDatabase(string changes = "")
        {
            ServerApplication.SysConfig.LogDestinationFile = Path.Combine(_folder, "system.log");
            Rows(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "db", "cdr.sql")) +
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "db", "example.sql")) + changes);
            UserSecurityService.CurrentUser = WelririxUtilities.CreateAccessUser(new CDBProvider(_file), "runner");
        }

        /// <summary>
        /// The rows of a query, each as its values joined by '|'.
        /// </summary>
        public List<string> Rows(string sql)
        {
            using (var connection = new SqliteConnection("Data Source=" + _file + ";Pooling=False"))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = sql;
                var rows = new List<string>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount)
                            .Select(i => Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture))));
                    }
                }
                return rows;
            }
        }

        /// <summary>
        /// All that the run log holds, rolled files included.
        /// </summary>
        public static string RunLog() => string.Concat(Directory.GetFiles(_folder, "CdrJournalRunEvents.txt*").Select(File.ReadAllText));
    }
}
