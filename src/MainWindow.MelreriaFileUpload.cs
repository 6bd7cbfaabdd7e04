/*
 * Collects payroll rows from each company's Melreria file through the shared repository and pushes
 * them to a local SQL mirror and to the cloud, then posts sync-key sets to the "transactions" and
 * "transactions-reset" endpoints. APISyncUsers picks a mode from the SyncMode app setting. A
 * licensed bidirectional run hands off to PayrollSync; otherwise it reads postings per file,
 * imports them into the mirror, syncs them to the cloud, marks them synced and clears mirrored
 * deletions. APIUploadPending, run from the upload button, sends working days, then pending
 * postings in sequential batches of 500, then key sets, then deleted rows. The repository and
 * client ID are created once and cached, while the mirror and cloud-sync helpers are rebuilt on
 * every access.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using Newtonsoft.Json; // Cloud DTO binding
using System.Configuration;
using NorreRio.Services;
using NorreRio.Models;

namespace NorreRio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Pulls all pending and configured deleted-transaction rows across all
        /// companies, per Melreria file. Replaces the former cloud
        /// <c>get-deleted-pending</c> + <c>get-deleted-sync-config</c> pair.
        /// The <paramref name="companies"/> discovered in
        /// <see cref="APISyncUsers"/> must already be populated.
        /// </summary>
        private async Task<List<DeletedTranDto>> FetchDeletedRowsAsync(List<Company> companies)
        {
            // A concurrent bag is used because parallel workers add their lists at the same time,
            // so the merged result follows bag order rather than company order.
            var perFileLists = new System.Collections.Concurrent.ConcurrentBag<List<DeletedTranDto>>();
            var parallelOpts = new ParallelOptions { MaxDegreeOfParallelism = PayrollSync.MaxSyncDegreeOfParallelism() };

            // Companies with a blank MelreriaFile are skipped before any repository call.
            await Parallel.ForEachAsync(companies.Where(c => !string.IsNullOrWhiteSpace(c.MelreriaFile)), parallelOpts, async (comp, ct) =>
            {
                // Any exception for one file drops only that file's rows; the other files are
                // still processed.
                try
                {
                    // When no config exists for the file, each row gets InstallationCode "0".
                    var cfg = _repo.GetDeletedSyncConfigForFile(comp.MelreriaFile);
                    var pending = _repo.GetDeletedTranRows(comp.MelreriaFile);
                    var forFile = new List<DeletedTranDto>(pending.Count);
                    foreach (var del in pending)
                    {
                        forFile.Add(new DeletedTranDto
                        {
                            WmFileName = comp.MelreriaFile,
                            DeletionID = del.DeletionID,
                            OriginalTransactionID = del.OriginalTransactionID,
                            PayrollDate = del.PayrollDate,
                            Description = del.Description,
                            PayrollCategory = del.PayrollCategory,
                            PayrollRun = del.PayrollRun,
                            EmployeeNumber = del.EmployeeNumber,
                            OcNumber = del.OcNumber,
                            Amount = del.Amount,
                            LineType = del.LineType,
                            MovementID = del.MovementID,
                            PreviousPeriodFlag = del.PreviousPeriodFlag,
                            RecreatedFlag = del.RecreatedFlag,
                            ClientID = ClientId,
                            InstallationCode = cfg == null ? "0" : cfg.InstallationCode,
                        });
                    }
                    // The list is added only after every row is built, so a file that fails
                    // partway contributes nothing rather than a partial list.
                    perFileLists.Add(forFile);
                }
                catch
                {
                    // Table may not exist on older ZIP TranDeletions.mdb
                }
            });

            // The capacity is the sum of all per-file counts, so the merge never needs to grow the
            // list.
            var merged = new List<DeletedTranDto>(perFileLists.Sum(l => l.Count));
            foreach (var list in perFileLists)
                merged.AddRange(list);
            return merged;
        }

        /// <summary>
        /// Pulls all pending and configured posting-sync-reset rows across all
        /// companies, per Melreria file. Replaces the former cloud
        /// <c>get-posting-sync-reset-pending</c> + <c>get-sync-config</c> pair.
        /// The <paramref name="companies"/> discovered in
        /// <see cref="APISyncUsers"/> must already be populated.
        /// </summary>
        private async Task<List<PostingSyncResetDto>> FetchSyncResetRowsAsync(List<Company> companies)
        {
            // Works like FetchDeletedRowsAsync but over sync-reset rows and the posting sync
            // config, with the same skip, fallback and drop-on-failure rules.
            var perFileLists = new System.Collections.Concurrent.ConcurrentBag<List<PostingSyncResetDto>>();
            var parallelOpts = new ParallelOptions { MaxDegreeOfParallelism = PayrollSync.MaxSyncDegreeOfParallelism() };

            await Parallel.ForEachAsync(companies.Where(c => !string.IsNullOrWhiteSpace(c.MelreriaFile)), parallelOpts, async (comp, ct) =>
            {
                try
                {
                    var cfg = _repo.GetSyncConfigForFile(comp.MelreriaFile);
                    var pending = _repo.GetSyncResetRows(comp.MelreriaFile);
                    var forFile = new List<PostingSyncResetDto>(pending.Count);
                    foreach (var row in pending)
                    {
                        forFile.Add(new PostingSyncResetDto
                        {
                            WmFileName = comp.MelreriaFile,
                            PostRef = row.PostRef,
                            PayrollDate = row.PayrollDate,
                            PayrollCategory = row.PayrollCategory,
                            PayrollRun = row.PayrollRun,
                            EmployeeNumber = row.EmployeeNumber,
                            OcNumber = row.OcNumber,
                            Amount = row.Amount,
                            LineType = row.LineType,
                            Description = row.Description,
                            MovementID = row.MovementID,
                            PreviousPeriod = row.PreviousPeriod,
                            Superseded = row.Superseded,
                            ClientID = ClientId,
                            InstallationCode = cfg == null ? "0" : cfg.InstallationCode,
                        });
                    }
                    // As with deletions, only a file whose rows were all built reaches the bag.
                    perFileLists.Add(forFile);
                }
                catch
                {
                    // Table may not exist on older ZIP TranPosting.mdb
                }
            });

            // The merged size is known in advance from the per-file counts.
            var merged = new List<PostingSyncResetDto>(perFileLists.Sum(l => l.Count));
            foreach (var list in perFileLists)
                merged.AddRange(list);
            return merged;
        }



        /// <summary>
        /// Cloud-off (local / server-hosted) full transaction sync: reads every company's Tran MDB rows,
        /// writes them into the local SQL mirror database, marks them SyncStatus = 0.
        /// </summary>
        private async Task ImportTranMasterToLocalSqlAsync(List<Company> companies)
        {
            // Companies are handled one after another: read, tag, import into the mirror, then
            // mark synced.
            foreach (var company in companies)
            {
                var tranMasterRows = _repo.GetTrMasterByEmployeeAndFile(company.MelreriaFile);
                // Each row is tagged with its source file before import so the mirror can tell
                // files apart.
                foreach (var tran in tranMasterRows) tran.DatabaseNameTrMaster = company.MelreriaFile;

                _api.DatabaseTrMasterImporter(EmployeeFileName, tranMasterRows);

                try
                {
                    // A failure while marking rows synced is swallowed, so those rows stay
                    // imported but remain unmarked in the Melreria file.
                    _repo.UpdateTransactionSyncedByFile(tranMasterRows.Select(t => t.TransactionID).ToList(), company.MelreriaFile);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Pulls modified transaction rows across all companies and pushes them to
        /// the cloud ReceiveTran endpoint in batches of <see cref="CloudTransactionBatchMax"/>.
        /// </summary>
        private async Task<int> SendPayrollTransactionsToCloudAsync(List<Company> companies, string syncDateTime, string syncToken, string sql, int totalTransactionsSynced)
        {
            // The sync keys are built from the whole list before batching, so one key set covers
            // every batch.
            var payrollTransactions = new PayrollSync(_fastapiAppHelper).ApiSync_PayrollTransactions_getList(companies);
            var onlineFullSyncKeys = PayrollSync.BuildTranMasterSyncKeySet(payrollTransactions);

            // Rows are grouped by index / CloudTransactionBatchMax; with a
            // maximum of 500, 1,200 rows go out as batches of 500, 500 and 200.
            foreach (var batch in payrollTransactions
                .Select((tran, index) => new { tran, index })
                .GroupBy(x => x.index / CloudTransactionBatchMax)
                .Select(g => g.Select(x => x.tran).ToList()))
            {
                // The running total starts from the caller's value and adds the count each batch
                // returns; with 1,200 rows and a starting total of 0, the total grows by each
                // batch's returned count.
                totalTransactionsSynced += await SendTranMasterBatchToCloudAsync(batch, syncDateTime, syncToken);
            }

            // Reset keys come from a fresh company discovery, not from the companies parameter.
            var resetKeys = GetCustomer_WM_Payroll_Sync_Reset();
            await WmSyncResetHttp.CallEndpoint("transactions", onlineFullSyncKeys);
            // The full-sync keys are posted before the reset keys.
            await WmSyncResetHttp.CallEndpoint("transactions-reset", resetKeys);

            return totalTransactionsSynced;
        }

        /// <summary>
        /// Does nothing when RemoteApiUrl is blank; any upload failure is logged and shown instead
        /// of escaping the async void handler.
        /// </summary>
        private async void btnUploadUsersToCloud_Click(object sender, RoutedEventArgs e)
        {
            if (IsCloudSetUp)
            {
                try
                {
                    await APIUploadPending();
                }
                catch (Exception ex)
                {
                    LogException("Upload to cloud failed", ex);
                    ShowNotificationWindow($"Upload failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Trace: "m" or " Manual " gives Manual, "b" gives Bidirectional, a missing value gives
        /// Automatic, and an unrecognised value such as "X" falls back to Manual for a user-started
        /// sync and Automatic otherwise.
        /// </summary>
        private static PayrollSyncMode ResolvePayrollSyncMode(bool isManualSync)
        {
            string sv = ConfigurationManager.AppSettings["SyncMode"];
            if (string.IsNullOrWhiteSpace(sv))
                return PayrollSyncMode.Automatic;
            string s = sv.Trim();
            if (string.Equals(s, "Manual", StringComparison.OrdinalIgnoreCase)
                || s.Equals("M", StringComparison.OrdinalIgnoreCase))
                return PayrollSyncMode.Manual;
            if (string.Equals(s, "Automatic", StringComparison.OrdinalIgnoreCase)
                || s.Equals("A", StringComparison.OrdinalIgnoreCase))
                return PayrollSyncMode.Automatic;
            if (string.Equals(s, "Bidirectional", StringComparison.OrdinalIgnoreCase)
                || s.Equals("B", StringComparison.OrdinalIgnoreCase))
                return PayrollSyncMode.Bidirectional;
            return isManualSync ? PayrollSyncMode.Manual : PayrollSyncMode.Automatic;
        }

        /// <summary>
        /// Gates the run by mode, then pushes each file's postings to the mirror and cloud, marks
        /// them synced, clears mirrored deletions and posts key sets.
        /// </summary>
        private async Task APISyncUsers(bool isManualSync = false)
        {
            var companies = _repo.DiscoverCompanies();
            var syncDateTime = PayrollSync.CloudSyncModificationDateUtcIso();
            var dbPath = $"{UserDirectory}\\{AppSettingsManager.GetValue("PathSQLite")}";
            var mode = ResolvePayrollSyncMode(isManualSync);

            // This path needs the pull endpoint configured and a license with IsValid above 0; it
            // runs the whole cycle without UI progress and returns before the one-way push.
            if (mode == PayrollSyncMode.Bidirectional
                && WmSyncResetHttp.IsPullConfigured
                && licdata != null
                && licdata.IsValid > 0)
            {
                await PayrollSync.RunSyncCycleAsync(
                    uiProgressEnabled: () => false,
                    postOnCompleteToUi: _ => { });
                CacheValidator.SetLicenseInformation(companies, dbPath);
                return;
            }

            // This branch only logs. Bidirectional is neither Manual nor Automatic, so neither
            // check below returns and the one-way push runs.
            if (mode == PayrollSyncMode.Bidirectional
                && (!WmSyncResetHttp.IsPullConfigured || licdata == null || licdata.IsValid <= 0))
            {
                WriteWmSyncLog("Bidirectional sync skipped: SyncApiBaseUrl/SyncApiKey or valid license not available.");
            }

            // Manual mode runs only when the user started the sync, and Automatic mode only when
            // they did not.
            if (mode == PayrollSyncMode.Manual && !isManualSync)
                return;

            if (mode == PayrollSyncMode.Automatic && isManualSync)
                return;

            var payrollTransactions = new System.Collections.Generic.List<TranPostings>();
            // Both the file map and the key sets compare file names and keys case-insensitively.
            var payrollTransactionsByFile = new System.Collections.Generic.Dictionary<string, TranPostings[]>(StringComparer.OrdinalIgnoreCase);
            var onlineFullSyncKeys = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var resetKeys = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var company in companies)
            {
                string wmFile = company.MelreriaFile;
                if (string.IsNullOrWhiteSpace(wmFile))
                    continue;

                // A failure in one file is logged and the loop moves on. If reading reset keys
                // fails, that file's rows and full-sync keys have already been added.
                try
                {
                    TranPostings[] perFileRows = _repo.GetTranPostingsPayrollSync(wmFile);
                    // A file with no rows adds no full-sync or reset keys.
                    if (perFileRows.Length == 0)
                        continue;

                    payrollTransactions.AddRange(perFileRows);
                    payrollTransactionsByFile[wmFile] = perFileRows;
                    onlineFullSyncKeys.UnionWith(PayrollSync.BuildTranMasterSyncKeySet(perFileRows));
                    resetKeys.UnionWith(_repo.GetCustomer_WM_Payroll_Sync_Reset(wmFile));
                }
                catch (Exception ex)
                {
                    LogException($"Payroll sync failed for {wmFile}", ex);
                }
            }

            if (payrollTransactions.Count == 0)
            {
                WriteWmSyncLog($"Payroll sync skipped: no rows returned for any company in {TranMasterFileName}.");
                return;
            }

            // License information is set only when at least one file returned rows.
            CacheValidator.SetLicenseInformation(companies, dbPath);

            var dtos = new System.Collections.Generic.List<TranMasterSyncDto>(payrollTransactions.Count);
            // Tagging goes through the per-file arrays, but they hold the same row objects as
            // payrollTransactions, so the mirror import below sees the tags.
            foreach (var kvp in payrollTransactionsByFile)
            {
                foreach (var tm in kvp.Value)
                {
                    tm.DatabaseNameTrMaster = kvp.Key;
                    dtos.Add(new TranMasterSyncDto(tm));
                }
            }

            // The mirror import happens before the cloud sync.
            _api.DatabaseTrMasterImporter(EmployeeFileName, payrollTransactions);

            var syncSw = Stopwatch.StartNew();
            // If the cloud sync throws, the method stops here and no rows are marked synced.
            await _sync.SyncAsync(payrollTransactions);
            syncSw.Stop();
            WriteWmSyncLog($"ApiSync_WM_TrMasterByEmployeeFile: {payrollTransactions.Count} rows synced in {syncSw.ElapsedMilliseconds}ms (direct cloud import).");

            // Rows are marked synced per file, using the IDs read from that file.
            foreach (var kvp in payrollTransactionsByFile)
            {
                var ids = kvp.Value.Select(t => t.TransactionID).ToList();
                _repo.UpdateTransactionSyncedByFile(ids, kvp.Key);
            }

            // Deletions are fetched only after the postings are synced and marked.
            var allDeletions = await FetchDeletedRowsAsync(companies);

            foreach (var del in allDeletions)
            {
                try
                {
                    // Each deleted transaction's mirrored copy is removed by file and original ID;
                    // a failure is logged and the loop continues.
                    _sync.ForgetMirroredDeletion(del.WmFileName, del.OriginalTransactionID);
                }
                catch (Exception ex)
                {
                    WriteWmSyncLog($"Mirror cascade local destroy FAILED for {del.WmFileName}, source ID {del.OriginalTransactionID}: {ex.Message}");
                    // Continue; cascade failures are surfaced in the cloud's per-mirrored-ID Results.
                }
            }

            // Key sets are posted only when the pull endpoint is configured, and a failed POST is
            // logged rather than thrown.
            if (WmSyncResetHttp.IsPullConfigured)
            {
                try
                {
                    await WmSyncResetHttp.CallEndpoint("transactions", onlineFullSyncKeys);
                    await WmSyncResetHttp.CallEndpoint("transactions-reset", resetKeys);
                }
                catch (Exception ex)
                {
                    WriteWmSyncLog($"WmSync reset-window POST failed: {ex.GetType().Name}: {ex.Message}.");
                }
            }
        }

        private async Task APIUploadPending()
        {
            var companies = _repo.DiscoverCompanies();

            // Working days are sent before any postings.
            await new PayrollSync(_fastapiAppHelper).EnsureWorkingDaysSentAsync(companies);

            var allPostings = new List<TranPostings>();
            foreach (var company in companies)
            {
                var filePostings = _repo.GetTranPostingsPending(company.MelreriaFile);
                // Each posting is tagged with its source file before it is added to the combined
                // list.
                foreach (var tp in filePostings)
                    tp.DatabaseNameTranPosting = company.MelreriaFile;
                allPostings.AddRange(filePostings);
            }

            // Batches are grouped by index / CloudTransactionBatchMax and
            // sent one after another, not in parallel.
            foreach (var batch in allPostings
                .Select((tp, index) => new { tp, index })
                .GroupBy(x => x.index / CloudTransactionBatchMax)
                .Select(g => g.Select(x => x.tp).ToList()))
            {
                // Each batch of at most 500 postings is awaited before the next one starts.
                await new PayrollSync(_fastapiAppHelper).SendPostingsToCloud(batch);
            }

            // Deletions are read after all posting batches have been sent, and they are uploaded
            // last, only when at least one exists.
            var allDeletions = await FetchDeletedRowsAsync(companies);
            var onlineFullSyncKeys = new HashSet<string>(PayrollSync.BuildTranPostingsSyncKeySet(allPostings),
                StringComparer.OrdinalIgnoreCase);
            // Each reset row is turned into a posting sync key; duplicates collapse, ignoring
            // case.
            var resetKeys = new HashSet<string>((await FetchSyncResetRowsAsync(companies))
                .Select(e => PayrollSync.PostingSyncKeyFromReset(e)),
                StringComparer.OrdinalIgnoreCase);
            await WmSyncResetHttp.CallEndpoint("transactions", onlineFullSyncKeys);
            await WmSyncResetHttp.CallEndpoint("transactions-reset", resetKeys);
            if (allDeletions.Count > 0)
                await new PayrollSync(_fastapiAppHelper).SendDeletedTransactionsToCloud(allDeletions);
        }

        // The Melreria files, the local SQL mirror (a SQLite file in the user folder) and the
        // cloud import of the upload above.
        private MelreriaFileRepository? _melreriaFileRepository;
        /// <summary>
        /// The repository is created on first use and reused, while _api and _sync build a new
        /// instance on every access.
        /// </summary>
        private MelreriaFileRepository _repo => _melreriaFileRepository ??= new MelreriaFileRepository(LogActivity);
        private LocalSqlMirrorApi _api => new LocalSqlMirrorApi(UserDirectory);
        private MirrorCloudSync _sync => new MirrorCloudSync(_fastapiAppHelper, System.IO.Path.Combine(UserDirectory, EmployeeFileName));

        /// <summary>
        /// At most 500 rows go to the cloud in one request.
        /// </summary>
        private const int CloudTransactionBatchMax = 500;
        /// <summary>
        /// The mirror file name is joined to the user folder for both the mirror API and the cloud
        /// sync.
        /// </summary>
        private const string EmployeeFileName = "Employee.db";
        private const string TranMasterFileName = MelreriaFileRepository.TranMasterFileName;

        /// <summary>
        /// The user data folder is the one the settings are saved in.
        /// </summary>
        private string UserDirectory => System.IO.Path.GetDirectoryName(SettingsManager.GetPreferredSavePath())!;

        /// <summary>
        /// The cloud knows this installation by its Server ID.
        /// </summary>
        private string? _clientid;
        /// <summary>
        /// The Server ID is read from settings once and then cached for every DTO's ClientID.
        /// </summary>
        private string ClientId => _clientid ??= SettingsManager.LoadSettings().ServerId;

        /// <summary>
        /// Settings are reloaded on every check, so a URL saved later takes effect without a
        /// restart.
        /// </summary>
        private bool IsCloudSetUp => !string.IsNullOrWhiteSpace(SettingsManager.LoadSettings().RemoteApiUrl);

        /// <summary>
        /// Nothing in the program loads or creates a license, so the bidirectional mode stays
        /// closed.
        /// </summary>
        private readonly LicenseData? licdata = null;

        /// <summary>
        /// Each row becomes a TranMasterSyncDto; the returned count is whatever ReceiveTranAsync
        /// reports for the batch.
        /// </summary>
        private Task<int> SendTranMasterBatchToCloudAsync(List<TranPostings> batch, string syncDateTime, string syncToken)
            => _fastapiAppHelper.ReceiveTranAsync(batch.Select(t => new TranMasterSyncDto(t)).ToList(), syncDateTime, syncToken);

        /// <summary>
        /// The reset keys of every company's Melreria files.
        /// </summary>
        private IEnumerable<string> GetCustomer_WM_Payroll_Sync_Reset()
            => _repo.DiscoverCompanies()
                .Where(c => !string.IsNullOrWhiteSpace(c.MelreriaFile))
                .SelectMany(c => _repo.GetCustomer_WM_Payroll_Sync_Reset(c.MelreriaFile!))
                .ToList();

        /// <summary>
        /// Sync messages go to the same activity log as everything else.
        /// </summary>
        private void WriteWmSyncLog(string message) => LogActivity(message);

        /// <summary>
        /// Only the exception message is logged, not its type or stack trace.
        /// </summary>
        private void LogException(string message, Exception ex) => LogActivity($"{message}: {ex.Message}");
    }
}
