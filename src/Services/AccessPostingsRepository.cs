/*
 * Reads and writes the desktop BENEFIT_POSTINGS and TRAN_POSTINGS tables and their deletion tables
 * over OleDb, binding positional "?" parameters in argument order through Command. Each public
 * method opens its own connection through Open and disposes it. Single statements run without a
 * transaction, while the batch methods share one connection in RunInBatches and commit per chunk.
 * If a step throws, earlier batches stay committed and the current one is rolled back when its
 * transaction is disposed. Readers map columns through Int, Dec, Bool and Date, turning DBNull
 * into 0, false or null.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Linq;
using System.Threading.Tasks;
using NorreRio.Models;

namespace PayrollSync.Services
{
    /// <summary>
    /// The benefit and tran postings of the desktop payroll database, read and written directly
    /// over OleDb, with their deletion tables. Batched writes commit one transaction per batch.
    /// </summary>
    public class AccessPostingsRepository
    {
        /// <summary>
        /// Both row deletes match the full key including division, so callers pass company,
        /// division, NUM, YEARZ, MONTHZ, CODE in that order.
        /// </summary>
        private const string DeleteBenefitRowSql = "DELETE FROM BENEFIT_POSTINGS WHERE CompanyKey = ? AND DivisionKey = ? AND NUM = ? AND YEARZ = ? AND MONTHZ = ? AND CODE = ?";
        private const string DeleteTranRowSql = "DELETE FROM TRAN_POSTINGS WHERE CompanyKey = ? AND DivisionKey = ? AND NUM = ? AND YEARZ = ? AND MONTHZ = ? AND CODE = ?";

        /// <summary>
        /// Only stores the string; a bad connection string first fails when a method opens a
        /// connection.
        /// </summary>
        public AccessPostingsRepository(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; }

        // Pending desktop deletions to send online, and the log of deletions made online.
        public string tableBePostDel => "BENEFIT_POSTINGS_DEL";
        /// <summary>
        /// The two _API names are the tables written by AddBenefitDeletionRecord and
        /// AddTranDeletionRecord.
        /// </summary>
        public string tableBePostDelApi => "BENEFIT_POSTINGS_DEL_API";
        public string tableTranPostDel => "TRAN_POSTINGS_DEL";
        public string tableTranPostDelApi => "TRAN_POSTINGS_DEL_API";

        /// <summary>
        /// Text columns that hold NULL come back as "", because DBNull.ToString() is empty. A null
        /// companyKey binds as NULL, and "CompanyKey = NULL" matches no row.
        /// </summary>
        public List<BenefitPostings> GetBenefitPostings(string? companyKey)
        {
            return Query("SELECT * FROM BENEFIT_POSTINGS WHERE CompanyKey = ?", r => new BenefitPostings
            {
                CompanyKey = r["CompanyKey"].ToString(),
                DivisionKey = r["DivisionKey"].ToString(),
                EmployeeKey = r["EmployeeKey"].ToString(),
                NUM = r["NUM"].ToString(),
                YEARZ = Int(r["YEARZ"]),
                MONTHZ = Int(r["MONTHZ"]),
                CODE = Int(r["CODE"]),
                VALUE = Dec(r["VALUE"]),
                CAR_VALUE = Dec(r["CAR_VALUE"]),
                MAKE_OF_CAR = r["MAKE_OF_CAR"].ToString(),
                CAR_REG_NO = r["CAR_REG_NO"].ToString(),
                BODY_TYPE = r["BODY_TYPE"].ToString(),
                CC_RATING = Int(r["CC_RATING"]),
                TYPE_OF_CAR_COST = r["TYPE_OF_CAR_COST"].ToString(),
                RECALC_NEEDED = Bool(r["RECALC_NEEDED"]),
                BENEFIT_POSTING_LAST_MODIFIED = Date(r["BENEFIT_POSTING_LAST_MODIFIED"]),
                ONLINE_BENEFIT_POSTING_MODIFIED = Date(r["ONLINE_BENEFIT_POSTING_MODIFIED"])
            }, companyKey);
        }

        /// <summary>
        /// Same mapping rules as GetBenefitPostings; a NULL DEPARTMENT reads as 0.
        /// </summary>
        public List<TranPostings> GetTranPostings(string? companyKey)
        {
            return Query("SELECT * FROM TRAN_POSTINGS WHERE CompanyKey = ?", r => new TranPostings
            {
                CompanyKey = r["CompanyKey"].ToString(),
                DivisionKey = r["DivisionKey"].ToString(),
                EmployeeKey = r["EmployeeKey"].ToString(),
                NUM = r["NUM"].ToString(),
                YEARZ = Int(r["YEARZ"]),
                MONTHZ = Int(r["MONTHZ"]),
                CODE = Int(r["CODE"]),
                POSTING_AMOUNT = Dec(r["POSTING_AMOUNT"]),
                POSTING_RATE = Dec(r["POSTING_RATE"]),
                POSTING_BALANCE = Dec(r["POSTING_BALANCE"]),
                POSTING_INTEREST = Dec(r["POSTING_INTEREST"]),
                DEPARTMENT = Int(r["DEPARTMENT"]),
                RECALC_NEEDED = Bool(r["RECALC_NEEDED"]),
                TRAN_LAST_MODIFIED = Date(r["TRAN_LAST_MODIFIED"]),
                ONLINE_TRAN_MODIFIED = Date(r["ONLINE_TRAN_MODIFIED"])
            }, companyKey);
        }

        /// <summary>
        /// The company's pending desktop deletions in one of the _DEL tables.
        /// </summary>
        public List<DeletedRecord> GetDeletedRecords(string table, string? companyKey)
        {
            // A table name cannot be a parameter, so it goes into the text in brackets. Each
            // record keeps the name in DeletedFromTable.
            return Query($"SELECT * FROM [{table}] WHERE CompanyKey = ?", r => new DeletedRecord
            {
                DeletedFromTable = table,
                CompanyKey = r["CompanyKey"].ToString(),
                DivisionKey = r["DivisionKey"].ToString(),
                EmployeeKey = r["EmployeeKey"].ToString(),
                Num = r["NUM"].ToString(),
                Yearz = Int(r["YEARZ"]),
                Monthz = Int(r["MONTHZ"]),
                Code = Int(r["CODE"])
            }, companyKey);
        }

        /// <summary>
        /// Removes the rows of a deletion table that carry this NUM.
        /// </summary>
        public void DeleteProcessedRecord(string table, int num)
        {
            using var conn = Open();
            // The number is bound as its decimal text, so 42 is sent as "42".
            Execute(conn, null, $"DELETE FROM [{table}] WHERE NUM = ?", num.ToString());
        }

        public void AddBenefitDeletionRecord(BenefitPostingDel_AccessDto record)
        {
            using var conn = Open();
            // Values follow the column list. A null Deleted_At is stored as NULL, and a set one is
            // bound as OleDbType.Date by Command.
            Execute(conn, null, $"INSERT INTO [{tableBePostDelApi}] (CompanyKey, NUM, YEARZ, MONTHZ, Deleted_At, bp_deletion_processed) VALUES (?, ?, ?, ?, ?, ?)",
                record.CompanyKey, record.NUM, record.YEARZ, record.MONTHZ, record.Deleted_At, record.bp_deletion_processed);
        }

        public void AddTranDeletionRecord(TranPostingDel_AccessDto record)
        {
            using var conn = Open();
            Execute(conn, null, $"INSERT INTO [{tableTranPostDelApi}] (CompanyKey, NUM, YEARZ, MONTHZ, Deleted_At, tp_deletion_processed) VALUES (?, ?, ?, ?, ?, ?)",
                record.CompanyKey, record.NUM, record.YEARZ, record.MONTHZ, record.Deleted_At, record.tp_deletion_processed);
        }

        /// <summary>
        /// Deletes the company's benefit postings with this key, in any division. Returns the count.
        /// </summary>
        public int DeleteBenefitPostingByKey(string? companyKey, string num, int monthz, int yearz, int code)
        {
            using var conn = Open();
            // The placeholders want YEARZ before MONTHZ, so yearz is passed first, although this
            // method's signature takes monthz before yearz, unlike DeleteTranPostingByKey. The
            // result is the affected-row count, 0 when nothing matched.
            return Execute(conn, null, "DELETE FROM BENEFIT_POSTINGS WHERE CompanyKey = ? AND NUM = ? AND YEARZ = ? AND MONTHZ = ? AND CODE = ?",
                companyKey, num, yearz, monthz, code);
        }

        /// <summary>
        /// Deletes the company's tran postings with this key, in any division. Returns the count.
        /// </summary>
        public int DeleteTranPostingByKey(string? companyKey, string num, int yearz, int monthz, int code)
        {
            using var conn = Open();
            return Execute(conn, null, "DELETE FROM TRAN_POSTINGS WHERE CompanyKey = ? AND NUM = ? AND YEARZ = ? AND MONTHZ = ? AND CODE = ?",
                companyKey, num, yearz, monthz, code);
        }

        /// <summary>
        /// Deletes the division's benefit postings of one period. Returns the count.
        /// </summary>
        public Task<int> DeleteBenefitPostingsForCompany(string? companyKey, string? divisionKey, int yearz, int monthz, int batchSize)
        {
            // Reads all of the company's rows and filters the division and period in memory, then
            // deletes each by its full key in batches on a pool thread. Rows with a NULL division
            // read as "", so a null divisionKey matches none of them.
            return Task.Run(() => DeleteBenefitPostingRowsByPostingKeys(companyKey,
                GetBenefitPostings(companyKey).Where(x => x.DivisionKey == divisionKey && x.YEARZ == yearz && x.MONTHZ == monthz).ToList(), batchSize));
        }

        public Task<int> DeleteTranPostingsForCompany(string? companyKey, string? divisionKey, int yearz, int monthz, int batchSize)
        {
            // Same flow as the benefit version, over TRAN_POSTINGS.
            return Task.Run(() => DeleteTranPostingRowsByPostingKeys(companyKey,
                GetTranPostings(companyKey).Where(x => x.DivisionKey == divisionKey && x.YEARZ == yearz && x.MONTHZ == monthz).ToList(), batchSize));
        }

        /// <summary>
        /// Writes the division's online benefit postings from the full-sync period on into the
        /// desktop database, each replacing the local row with its key. Both change stamps take
        /// the online last_modified. Returns the count of old rows replaced.
        /// </summary>
        public Task<int> DeleteBenefitPostingsForThisDivision(List<BenefitPostings> onlineRows, string? companyKey, string? divisionKey, int fullSyncYear, int fullSyncMonth, int batchSize, Action<int, int> onProgress)
        {
            // Runs on the calling thread before the task starts. With full sync 2023/11 it keeps
            // 2023/11, 2023/12 and 2024/01 and drops 2023/10.
            var rows = onlineRows.Where(x => x.YEARZ > fullSyncYear || (x.YEARZ == fullSyncYear && x.MONTHZ >= fullSyncMonth)).ToList();
            return Task.Run(() => RunInBatches(rows, batchSize, onProgress, (x, conn, tx) =>
            {
                // Delete then insert in one transaction acts as an upsert. Company and division
                // come from the arguments, not the online row. Only deleted rows are counted, so a
                // row that did not exist locally adds 0.
                int old = Execute(conn, tx, DeleteBenefitRowSql, companyKey, divisionKey, x.NUM, x.YEARZ, x.MONTHZ, x.CODE);
                // The seventeen placeholders must stay aligned with the seventeen values that
                // follow.
                Execute(conn, tx,
                    "INSERT INTO BENEFIT_POSTINGS (CompanyKey, DivisionKey, EmployeeKey, NUM, YEARZ, MONTHZ, CODE, [VALUE], CAR_VALUE, MAKE_OF_CAR, CAR_REG_NO, BODY_TYPE, CC_RATING, TYPE_OF_CAR_COST, RECALC_NEEDED, BENEFIT_POSTING_LAST_MODIFIED, ONLINE_BENEFIT_POSTING_MODIFIED) " +
                    "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                    companyKey, divisionKey, x.EmployeeKey, x.NUM, x.YEARZ, x.MONTHZ, x.CODE, x.VALUE, x.CAR_VALUE, x.MAKE_OF_CAR, x.CAR_REG_NO,
                    x.BODY_TYPE, x.CC_RATING, x.TYPE_OF_CAR_COST, x.RECALC_NEEDED, x.last_modified, x.last_modified);
                return old;
            }));
        }

        /// <summary>
        /// The tran equivalent of DeleteBenefitPostingsForThisDivision.
        /// </summary>
        public Task<int> DeleteTranPostingsForThisDivision(List<TranPostings> onlineRows, string? companyKey, string? divisionKey, int fullSyncYear, int fullSyncMonth, int batchSize, Action<int, int> onProgress)
        {
            var rows = onlineRows.Where(x => x.YEARZ > fullSyncYear || (x.YEARZ == fullSyncYear && x.MONTHZ >= fullSyncMonth)).ToList();
            return Task.Run(() => RunInBatches(rows, batchSize, onProgress, (x, conn, tx) =>
            {
                int old = Execute(conn, tx, DeleteTranRowSql, companyKey, divisionKey, x.NUM, x.YEARZ, x.MONTHZ, x.CODE);
                // The fifteen placeholders must stay aligned with the fifteen values.
                Execute(conn, tx,
                    "INSERT INTO TRAN_POSTINGS (CompanyKey, DivisionKey, EmployeeKey, NUM, YEARZ, MONTHZ, CODE, POSTING_AMOUNT, POSTING_RATE, POSTING_BALANCE, POSTING_INTEREST, DEPARTMENT, RECALC_NEEDED, TRAN_LAST_MODIFIED, ONLINE_TRAN_MODIFIED) " +
                    "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                    companyKey, divisionKey, x.EmployeeKey, x.NUM, x.YEARZ, x.MONTHZ, x.CODE, x.POSTING_AMOUNT, x.POSTING_RATE,
                    x.POSTING_BALANCE, x.POSTING_INTEREST, x.DEPARTMENT, x.RECALC_NEEDED, x.last_modified, x.last_modified);
                return old;
            }));
        }

        /// <summary>
        /// Runs the statement; false when the database refuses it.
        /// </summary>
        public bool ExecuteUpdateQuery(string sql)
        {
            // Only OleDbException becomes false; other exceptions, such as one from a malformed
            // connection string, propagate. The statement takes no parameters, so every value must
            // already be in the text.
            try
            {
                using var conn = Open();
                Execute(conn, null, sql);
                return true;
            }
            catch (OleDbException)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes these local rows, matched on company, division and posting key. Returns the
        /// count.
        /// </summary>
        public int DeleteBenefitPostingRowsByPostingKeys(string? companyKey, List<BenefitPostings> rows, int batchSize)
        {
            // Each row matches on its own DivisionKey under the given companyKey. Rows with no
            // match add 0, and an empty list returns 0.
            return RunInBatches(rows, batchSize, null, (x, conn, tx) =>
                Execute(conn, tx, DeleteBenefitRowSql, companyKey, x.DivisionKey, x.NUM, x.YEARZ, x.MONTHZ, x.CODE));
        }

        public int DeleteTranPostingRowsByPostingKeys(string? companyKey, List<TranPostings> rows, int batchSize)
        {
            return RunInBatches(rows, batchSize, null, (x, conn, tx) =>
                Execute(conn, tx, DeleteTranRowSql, companyKey, x.DivisionKey, x.NUM, x.YEARZ, x.MONTHZ, x.CODE));
        }

        private OleDbConnection Open()
        {
            // The caller owns the open connection and must dispose it.
            var conn = new OleDbConnection(ConnectionString);
            conn.Open();
            return conn;
        }

        private List<T> Query<T>(string sql, Func<OleDbDataReader, T> map, params object?[] values)
        {
            var rows = new List<T>();
            using var conn = Open();
            using var cmd = Command(conn, null, sql, values);
            using var reader = cmd.ExecuteReader();
            // The map runs while the reader is on the row, so it must copy values out rather than
            // keep the reader.
            while (reader.Read())
                rows.Add(map(reader));
            return rows;
        }

        private static int Execute(OleDbConnection conn, OleDbTransaction? tx, string sql, params object?[] values)
        {
            using var cmd = Command(conn, tx, sql, values);
            // With a null transaction the statement commits on its own; the result is the
            // affected-row count.
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Positional parameters; dates go as OleDbType.Date, which Access takes with any
        /// fraction of a second.
        /// </summary>
        private static OleDbCommand Command(OleDbConnection conn, OleDbTransaction? tx, string sql, object?[] values)
        {
            // OleDb ignores parameter names, so each value binds to the "?" at its position.
            var cmd = new OleDbCommand(sql, conn, tx);
            foreach (var value in values)
            {
                // A null is sent as DBNull.Value so that the database receives NULL.
                var parameter = cmd.Parameters.AddWithValue("?", value ?? DBNull.Value);
                // A boxed DateTime? that has a value is a DateTime, so nullable dates are typed
                // too.
                if (value is DateTime)
                    parameter.OleDbType = OleDbType.Date;
            }
            return cmd;
        }

        /// <summary>
        /// Runs the step for every row, one transaction per batch of batchSize rows, and reports
        /// (batch number, total batches) after each commit. Returns the sum of the step results.
        /// </summary>
        private int RunInBatches<T>(List<T> rows, int batchSize, Action<int, int>? onProgress, Func<T, OleDbConnection, OleDbTransaction, int> step)
        {
            // Chunk throws when batchSize is below 1. For example, 250 rows at 100 form batches of
            // 100, 100 and 50, reported as (1,3), (2,3) and (3,3). With no rows a connection is
            // still opened, and 0 is returned.
            var batches = rows.Chunk(batchSize).ToList();
            int total = 0;
            using var conn = Open();
            for (int b = 0; b < batches.Count; b++)
            {
                using var tx = conn.BeginTransaction();
                foreach (var row in batches[b])
                    total += step(row, conn, tx);
                // Progress is reported only after the commit, so each reported batch is already
                // saved.
                tx.Commit();
                onProgress?.Invoke(b + 1, batches.Count);
            }
            return total;
        }

        /// <summary>
        /// Convert throws when a non-null value cannot be converted, such as text that is not
        /// numeric.
        /// </summary>
        private static int Int(object value) => value == DBNull.Value ? 0 : Convert.ToInt32(value);
        private static decimal Dec(object value) => value == DBNull.Value ? 0 : Convert.ToDecimal(value);
        private static bool Bool(object value) => value != DBNull.Value && Convert.ToBoolean(value);
        private static DateTime? Date(object value) => value == DBNull.Value ? null : Convert.ToDateTime(value);
    }
}
