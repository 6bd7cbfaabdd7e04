using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorreRio.Models;

namespace NorreRio.Services
{
    /// <summary>
    /// The local SQL mirror of the TrMaster rows: a SQLite database in the user folder, table
    /// TrMaster, one row per file and TransactionID.
    /// </summary>
    public class LocalSqlMirrorApi
    {
        private static readonly string[] Columns = typeof(TranPostings).GetProperties()
            .Select(p => p.Name).Where(name => name != nameof(TranPostings.DatabaseNameTranPosting)).ToArray();

        private readonly string _folder;

        public LocalSqlMirrorApi(string folder)
        {
            _folder = folder;
        }

        /// <summary>
        /// Writes the rows into the mirror database named employeeFileName; a row already there
        /// is replaced.
        /// </summary>
        public void DatabaseTrMasterImporter(string employeeFileName, List<TranPostings> rows)
        {
            Directory.CreateDirectory(_folder);
            using var conn = new SqliteConnection($"Data Source={Path.Combine(_folder, employeeFileName)}");
            conn.Open();
            using var tx = conn.BeginTransaction();
            using (var create = new SqliteCommand(
                $"CREATE TABLE IF NOT EXISTS TrMaster ({string.Join(", ", Columns)}, PRIMARY KEY (DatabaseNameTrMaster, TransactionID))", conn, tx))
                create.ExecuteNonQuery();
            using var insert = new SqliteCommand(
                $"INSERT OR REPLACE INTO TrMaster ({string.Join(", ", Columns)}) VALUES ({string.Join(", ", Columns.Select(c => "$" + c))})", conn, tx);
            foreach (var row in rows)
            {
                insert.Parameters.Clear();
                foreach (var column in Columns)
                    insert.Parameters.AddWithValue("$" + column, typeof(TranPostings).GetProperty(column)!.GetValue(row) ?? DBNull.Value);
                insert.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }
}
