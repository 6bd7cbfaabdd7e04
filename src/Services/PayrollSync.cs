using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NorreRio.Models;
using NorreRio.Services;

// In NorreRio, not NorreRio.Services: PayrollSync.Services is a namespace of its own.
namespace NorreRio
{
    /// <summary>
    /// The payroll upload of the Melreria files: TrMaster rows, tran postings, deletions and
    /// working days go to the cloud; the bidirectional cycle runs against the sync service.
    /// </summary>
    public class PayrollSync
    {
        private static readonly MelreriaFileRepository Repo = new MelreriaFileRepository(null);
        private static readonly ConcurrentDictionary<string, bool> WorkingDaysSent = new ConcurrentDictionary<string, bool>();

        private readonly FastapiAppHelper _http;

        public PayrollSync(FastapiAppHelper http)
        {
            _http = http;
        }

        /// <summary>
        /// The Access engine copes with few open files at once, so at most four files are read
        /// together.
        /// </summary>
        public static int MaxSyncDegreeOfParallelism() => Math.Clamp(Environment.ProcessorCount, 1, 4);

        public static string CloudSyncModificationDateUtcIso()
            => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        public static HashSet<string> BuildTranMasterSyncKeySet(IEnumerable<TranPostings> rows)
            => new HashSet<string>(BuildTranPostingsSyncKeySet(rows), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One key per posting: company, division, employee, number, year, month and code.
        /// </summary>
        public static IEnumerable<string> BuildTranPostingsSyncKeySet(IEnumerable<TranPostings> rows)
            => rows.Select(p => $"{p.CompanyKey}|{p.DivisionKey}|{p.EmployeeKey}|{p.NUM}|{p.YEARZ}|{p.MONTHZ}|{p.CODE}");

        /// <summary>
        /// A reset row is known by its file and posting reference.
        /// </summary>
        public static string PostingSyncKeyFromReset(PostingSyncResetDto row) => $"{row.WmFileName}|{row.PostRef}";

        /// <summary>
        /// For each company file: the changed TrMaster rows are pushed to the sync service and
        /// marked synced, then the rows the cloud changed are pulled and written back. The summary
        /// goes to the UI only while UI progress is enabled.
        /// </summary>
        public static async Task RunSyncCycleAsync(Func<bool> uiProgressEnabled, Action<string> postOnCompleteToUi)
        {
            int pushed = 0, pulled = 0;
            foreach (var company in Repo.DiscoverCompanies().Where(c => !string.IsNullOrWhiteSpace(c.MelreriaFile)))
            {
                string wmFile = company.MelreriaFile!;
                var rows = ChangedTrMasterRows(wmFile);
                if (rows.Length > 0)
                {
                    await WmSyncResetHttp.PostAsync("transactions/push", rows.Select(r => new TranMasterSyncDto(r)).ToList());
                    Repo.UpdateTransactionSyncedByFile(rows.Select(r => r.TransactionID), wmFile);
                    pushed += rows.Length;
                }

                var changed = JsonConvert.DeserializeObject<List<TranPostings>>(
                    await WmSyncResetHttp.PostAsync("transactions/pull", new { WmFileName = wmFile })) ?? new List<TranPostings>();
                Repo.UpdateTrMasterRows(changed, wmFile);
                pulled += changed.Count;
            }
            if (uiProgressEnabled())
                postOnCompleteToUi($"Bidirectional sync: {pushed} rows pushed, {pulled} rows pulled.");
        }

        /// <summary>
        /// The changed TrMaster rows of every company, each tagged with its file.
        /// </summary>
        public List<TranPostings> ApiSync_PayrollTransactions_getList(List<Company> companies)
        {
            var rows = new List<TranPostings>();
            foreach (var company in companies.Where(c => !string.IsNullOrWhiteSpace(c.MelreriaFile)))
                rows.AddRange(ChangedTrMasterRows(company.MelreriaFile!));
            return rows;
        }

        /// <summary>
        /// The changed TrMaster rows of one file, each tagged with it.
        /// </summary>
        private static TranPostings[] ChangedTrMasterRows(string wmFile)
        {
            var rows = Repo.GetTranPostingsPayrollSync(wmFile);
            foreach (var row in rows)
                row.DatabaseNameTrMaster = wmFile;
            return rows;
        }

        /// <summary>
        /// Sends the working days (Monday to Friday) of each division's current period, once per
        /// period while the program runs.
        /// </summary>
        public async Task EnsureWorkingDaysSentAsync(List<Company> companies)
        {
            foreach (var division in companies.SelectMany(c => c.Divisions))
            {
                if (division.YEARZ < 1 || division.MONTHZ < 1 || division.MONTHZ > 12)
                    continue;
                string key = $"{division.CompanyKey}|{division.DivisionKey}|{division.YEARZ}|{division.MONTHZ}";
                if (WorkingDaysSent.ContainsKey(key))
                    continue;
                int workingDays = Enumerable.Range(1, DateTime.DaysInMonth(division.YEARZ, division.MONTHZ))
                    .Count(day => new DateTime(division.YEARZ, division.MONTHZ, day).DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday));
                await _http.UpdateWorkingDaysAsync(division.CompanyKey, division.DivisionKey, division.YEARZ, division.MONTHZ, workingDays);
                WorkingDaysSent[key] = true;
            }
        }

        public Task SendPostingsToCloud(List<TranPostings> batch)
            => _http.UpdateTranAsync(batch.Select(p => new TranPostingOnlineDto
            {
                CompanyKey = p.CompanyKey,
                DivisionKey = p.DivisionKey,
                EmployeeKey = p.EmployeeKey,
                NUM = p.NUM,
                YEARZ = p.YEARZ,
                MONTHZ = p.MONTHZ,
                CODE = p.CODE,
                POSTING_AMOUNT = p.POSTING_AMOUNT,
                POSTING_RATE = p.POSTING_RATE,
                POSTING_BALANCE = p.POSTING_BALANCE,
                POSTING_INTEREST = p.POSTING_INTEREST,
                DEPARTMENT = p.DEPARTMENT,
                RECALC_NEEDED = p.RECALC_NEEDED,
                last_modified = p.TRAN_LAST_MODIFIED
            }).ToList());

        public Task SendDeletedTransactionsToCloud(List<DeletedTranDto> deletions) => _http.UploadDeletedTranAsync(deletions);
    }
}
