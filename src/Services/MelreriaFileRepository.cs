using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using NorreRio.Helpers;
using NorreRio.Models;

namespace NorreRio.Services
{
    /// <summary>
    /// Reads and marks the Melreria files of each company: TrMaster.mdb (table TrMaster),
    /// TranDeletions.mdb (TranDeletions, DeletedSyncConfig) and TranPosting.mdb (TranPosting,
    /// PostingSyncReset, SyncConfig), all in the company's database folder. A row is pending
    /// while its SyncStatus is not 0. Every call opens its own connection, so calls may run in
    /// parallel.
    /// </summary>
    public class MelreriaFileRepository
    {
        public const string TranMasterFileName = "TrMaster.mdb";
        private const string TranDeletionsFileName = "TranDeletions.mdb";
        private const string TranPostingFileName = "TranPosting.mdb";

        private readonly Action<string>? _logActivity;
        private string? _provider;

        public MelreriaFileRepository(Action<string>? logActivity)
        {
            _logActivity = logActivity;
        }

        /// <summary>
        /// The companies of each database listed in the payroll INI file, with the database folder
        /// as their Melreria file.
        /// </summary>
        public List<Company> DiscoverCompanies()
        {
            var iniFilePath = IniFileHelper.PayrollIniFilePath;
            var companies = new List<Company>();
            foreach (var databasePath in IniFileHelper.ReadIniFile(iniFilePath, _logActivity!))
            {
                var companyName = IniFileHelper.GetIniValue(iniFilePath, databasePath, "COMPANY NAME");
                var shortCompanyName = IniFileHelper.GetIniValue(iniFilePath, databasePath, "SHORT COMPANY NAME");
                foreach (var company in DatabaseHelper.GetCompanyDetails(databasePath, companyName, shortCompanyName, _logActivity!))
                {
                    company.DatabasePath = databasePath;
                    companies.Add(company);
                }
            }
            return companies;
        }

        public WmSyncConfig? GetDeletedSyncConfigForFile(string? wmFile)
            => Query<WmSyncConfig>(wmFile, TranDeletionsFileName, "SELECT TOP 1 InstallationCode FROM DeletedSyncConfig").FirstOrDefault();

        public List<DeletedTranDto> GetDeletedTranRows(string? wmFile)
            => Query<DeletedTranDto>(wmFile, TranDeletionsFileName, "SELECT * FROM TranDeletions");

        public WmSyncConfig? GetSyncConfigForFile(string? wmFile)
            => Query<WmSyncConfig>(wmFile, TranPostingFileName, "SELECT TOP 1 InstallationCode FROM SyncConfig").FirstOrDefault();

        public List<PostingSyncResetDto> GetSyncResetRows(string? wmFile)
            => Query<PostingSyncResetDto>(wmFile, TranPostingFileName, "SELECT * FROM PostingSyncReset");

        public List<TranPostings> GetTrMasterByEmployeeAndFile(string? wmFile)
            => Query<TranPostings>(wmFile, TranMasterFileName, "SELECT * FROM TrMaster");

        public TranPostings[] GetTranPostingsPayrollSync(string wmFile)
            => Query<TranPostings>(wmFile, TranMasterFileName, "SELECT * FROM TrMaster WHERE SyncStatus <> 0").ToArray();

        public List<TranPostings> GetTranPostingsPending(string? wmFile)
            => Query<TranPostings>(wmFile, TranPostingFileName, "SELECT * FROM TranPosting WHERE SyncStatus <> 0");

        /// <summary>
        /// The sync keys of the file's posting-sync-reset rows.
        /// </summary>
        public IEnumerable<string> GetCustomer_WM_Payroll_Sync_Reset(string wmFile)
            => GetSyncResetRows(wmFile).Select(row =>
            {
                row.WmFileName = wmFile;
                return PayrollSync.PostingSyncKeyFromReset(row);
            }).ToList();

        /// <summary>
        /// Marks the TrMaster rows synced (SyncStatus = 0).
        /// </summary>
        public void UpdateTransactionSyncedByFile(IEnumerable<int> ids, string? wmFile)
        {
            using var conn = Open(wmFile, TranMasterFileName);
            using var cmd = new OleDbCommand("UPDATE TrMaster SET SyncStatus = 0 WHERE TransactionID = ?", conn);
            var id = cmd.Parameters.Add("TransactionID", OleDbType.Integer);
            foreach (var transactionId in ids)
            {
                id.Value = transactionId;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes rows changed in the cloud back to the TrMaster rows with the same TransactionID,
        /// in the columns the table has, and marks them synced so they are not sent back. Rows
        /// with no TrMaster row are left out.
        /// </summary>
        internal void UpdateTrMasterRows(List<TranPostings> rows, string wmFile)
        {
            using var conn = Open(wmFile, TranMasterFileName);
            HashSet<string> columns;
            using (var reader = new OleDbCommand("SELECT * FROM TrMaster WHERE 1 = 0", conn).ExecuteReader())
                columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var props = typeof(TranPostings).GetProperties()
                .Where(p => columns.Contains(p.Name) && p.Name != nameof(TranPostings.TransactionID)).ToList();
            string sql = $"UPDATE TrMaster SET {string.Join(", ", props.Select(p => $"[{p.Name}] = ?"))}, SyncStatus = 0 WHERE TransactionID = ?";
            foreach (var row in rows)
            {
                using var cmd = new OleDbCommand(sql, conn);
                foreach (var p in props)
                    cmd.Parameters.AddWithValue(p.Name, p.GetValue(row) ?? DBNull.Value);
                cmd.Parameters.AddWithValue("TransactionID", row.TransactionID);
                cmd.ExecuteNonQuery();
            }
        }

        private OleDbConnection Open(string? wmFile, string fileName)
        {
            _provider ??= DatabaseHelper.GetOleDbProvider(_logActivity!);
            var conn = new OleDbConnection(
                $"Provider={_provider};Data Source={Path.Combine(wmFile!, fileName)};Jet OLEDB:Database Password=<database-password>");
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Fills each column into the property of the same name (case ignored); other columns
        /// and NULLs are left out.
        /// </summary>
        private List<T> Query<T>(string? wmFile, string fileName, string sql) where T : new()
        {
            using var conn = Open(wmFile, fileName);
            using var reader = new OleDbCommand(sql, conn).ExecuteReader();
            var props = Enumerable.Range(0, reader.FieldCount)
                .Select(i => typeof(T).GetProperty(reader.GetName(i), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase))
                .ToArray();
            var rows = new List<T>();
            while (reader.Read())
            {
                var row = new T();
                for (int i = 0; i < props.Length; i++)
                {
                    var p = props[i];
                    if (p == null || !p.CanWrite || reader.IsDBNull(i))
                        continue;
                    p.SetValue(row, Convert.ChangeType(reader.GetValue(i),
                        Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType, CultureInfo.InvariantCulture));
                }
                rows.Add(row);
            }
            return rows;
        }
    }
}
