/*
 * Pushes TrMaster rows to the cloud through FastapiAppHelper, and deletes single rows from the
 * SQLite mirror at _mirrorPath. The two methods share no state beyond the helper and the path, and
 * can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using NorreRio.Models;

namespace NorreRio.Services
{
    /// <summary>
    /// The direct cloud import of TrMaster rows, and the removal of deleted source rows from the
    /// local mirror.
    /// </summary>
    public class MirrorCloudSync
    {
        private readonly FastapiAppHelper _http;
        private readonly string _mirrorPath;

        public MirrorCloudSync(FastapiAppHelper http, string mirrorPath)
        {
            _http = http;
            _mirrorPath = mirrorPath;
        }

        /// <summary>
        /// Each call stamps the current UTC time to the second and a new GUID written as 32 hex
        /// digits without hyphens.
        /// </summary>
        public Task SyncAsync(List<TranPostings> rows)
            => _http.ReceiveTranAsync(rows.Select(r => new TranMasterSyncDto(r)).ToList(),
                PayrollSync.CloudSyncModificationDateUtcIso(), Guid.NewGuid().ToString("N"));

        public void ForgetMirroredDeletion(string? wmFileName, int originalTransactionId)
        {
            using var conn = new SqliteConnection($"Data Source={_mirrorPath}");
            conn.Open();
            // File and TransactionID together form the mirror table's primary key, so at most one
            // row goes. A null wmFileName binds NULL, which "=" never matches, so nothing is
            // deleted.
            using var cmd = new SqliteCommand("DELETE FROM TrMaster WHERE DatabaseNameTrMaster = $file AND TransactionID = $id", conn);
            cmd.Parameters.AddWithValue("$file", (object?)wmFileName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$id", originalTransactionId);
            cmd.ExecuteNonQuery();
        }
    }
}
