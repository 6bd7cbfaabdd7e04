/*
 * Runs a synchronization between a local API address and a remote one, company by company, from a
 * desktop window. The constructor does several things in order: it loads saved settings into the
 * text boxes, builds one HttpClient shared by two API helpers, and starts a repeating sync timer
 * and a 10-hour update timer. It then starts a background task that waits up to 20 seconds for an
 * update check before running the first sync on the UI thread. PerformSync is the entry point for
 * every run. It disables the buttons as a busy flag and fetches the companies with two key sets.
 * It then awaits a fixed sequence of delete, upload, download and synchronize steps while
 * advancing the progress bar. A separate idle timer lets the activity log follow new output again
 * once the user stops interacting with it.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;
using NorreRio.Helpers;
using NorreRio.Models;

namespace NorreRio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created in InitializeSyncTimer. PerformSync reads its Interval to show the next-sync
        /// time, so it has to exist before the first run starts.
        /// </summary>
        private DispatcherTimer _syncTimer;
        /// <summary>
        /// Set to DateTime.Now when a run finishes or aborts early. A run that throws leaves it and
        /// both labels unchanged.
        /// </summary>
        private DateTime _lastSyncTime;
        /// <summary>
        /// One instance is handed to both API helpers below.
        /// </summary>
        private HttpClient _httpClient;
        private MelreriaApiHelper _melreriaApiHelper;
        private FastapiAppHelper _fastapiAppHelper;
        private DispatcherTimer? _updateTimer;
        /// <summary>
        /// Set back to true each time _stickResumeTimer fires.
        /// </summary>
        private bool _autoStick = true;
        private readonly TimeSpan _stickDelay = TimeSpan.FromSeconds(10); // idle time before resuming follow
        private DispatcherTimer? _stickResumeTimer;

        // Centralized update checker (auto + manual)
        private readonly NorreRio.Helpers.UpdateChecker _updateChecker;

        private bool _reallyClose;
        private System.Diagnostics.Process? _restartProcess;
        /// <summary>
        /// Reset to false at the start of every run and checked after DeleteDeletedRecordsAsync.
        /// The run goes on only if it is true by then.
        /// </summary>
        private bool localApiOk;


        public MainWindow()
        {
            InitializeComponent();
            WindowState = WindowState.Maximized;

            // Single source of truth for update checks (auto + manual)
            _updateChecker = new NorreRio.Helpers.UpdateChecker(LogActivity);

            // idle timer to resume auto-follow
            _stickResumeTimer = new DispatcherTimer
            {
                Interval = _stickDelay
            };
            // Fires after 10 idle seconds. Auto-follow is turned back on, but the view jumps to
            // the end only if the user is already within 3 lines of the bottom.
            _stickResumeTimer.Tick += (_, __) =>
            {
                // A DispatcherTimer keeps repeating until stopped, so stopping it here makes each
                // idle period fire once.
                _stickResumeTimer!.Stop();
                _autoStick = true;

                // With a tolerance of 3 lines, a user resting just above the last lines still
                // counts as viewing the bottom. A user scrolled further up is left where they are,
                // even though auto-follow is back on.
                if (IsUserViewingBottom(ActivityLogTextBox, toleranceLines: 3))
                {
                    ActivityLogTextBox.CaretIndex = ActivityLogTextBox.Text.Length;
                    ActivityLogTextBox.ScrollToEnd();
                }
            };

            // Any interaction stops auto-follow; when the user scrolls near the bottom,
            // we resume after they stop for a moment.
            ActivityLogTextBox.PreviewMouseWheel += OnUserInteracted;
            ActivityLogTextBox.PreviewMouseDown += OnUserInteracted;
            ActivityLogTextBox.MouseMove += OnUserInteracted;
            ActivityLogTextBox.PreviewKeyDown += OnUserInteracted;

            // Desktop adaptivity: keep within screen working area
            SourceInitialized += (_, __) => ApplySizing();
            // ApplySizing runs once on SourceInitialized and again whenever the window returns to
            // Normal, so the restored bounds are recomputed from the working area at that moment.
            StateChanged += (_, __) =>
            {
                if (WindowState == WindowState.Normal)
                    ApplySizing();
            };

            // Re-check for updates every 10 hours (while app is running)
            _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(10) };
            // The tick handler is an async lambda. The timer keeps its 10-hour schedule no matter
            // how long a check takes.
            _updateTimer.Tick += async (sender, e) => await CheckForUpdatesAsync();
            _updateTimer.Start();

            // Load settings at startup
            var settings = SettingsManager.LoadSettings();
            LocalServerTextBox.Text = settings.LocalServer;
            LocalPortTextBox.Text = settings.LocalPort;
            LocalApiUrlTextBox.Text = settings.LocalApiUrl;
            RemoteApiUrlTextBox.Text = settings.RemoteApiUrl;
            SyncIntervalTextBox.Text = settings.SyncIntervalMinutes.ToString();
            ServerIdTextBox.Text = settings.ServerId;

            // The helpers are built from the settings object, not from the text boxes, so values
            // typed into the boxes after startup do not reach them here.
            _httpClient = new HttpClient();
            _melreriaApiHelper = new MelreriaApiHelper(
                _httpClient,
                settings.LocalApiUrl,
                LogActivity,
                (databasePath, syncDateTime, errorMessage) => LogErrorToFile(databasePath, syncDateTime, errorMessage)
            );
            _fastapiAppHelper = new FastapiAppHelper(_httpClient, settings.RemoteApiUrl, LogActivity);
            // Must run before the startup task below, because PerformSync reads
            // _syncTimer.Interval. The first tick comes one interval after this call, regardless
            // of when the startup sync finishes.
            InitializeSyncTimer(settings.SyncIntervalMinutes);

            // Run an update check before starting sync
            _ = Task.Run(async () =>
            {
                try
                {
                    LogActivity("Checking for updates before starting sync...");

                    // Task.Delay with an infinite wait ends only when this token cancels at 20
                    // seconds. WhenAny therefore returns the update task if it finishes first, and
                    // the cancelled delay otherwise.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                    var task = InitializeAsync();

                    var completed = await Task.WhenAny(task, Task.Delay(Timeout.Infinite, cts.Token));
                    // On timeout the update task is not awaited any further and may still be
                    // running while the sync starts.
                    if (completed == task)
                    {
                        LogActivity("Update check completed. Proceeding with synchronization...");
                    }
                    else
                    {
                        LogActivity("Update check timed out (no internet or slow connection). Proceeding with synchronization...");
                    }
                }
                catch (Exception ex)
                {
                    LogActivity("Error during startup update check: " + ex.Message);
                }

                // The timestamp looks like ..._140509 for 14:05:09 and is passed to every step of
                // the run.
                string syncDateTime = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // PerformSync touches UI controls, so it is invoked on the dispatcher rather than
                // on this pool thread. The sync runs whether the update check finished, timed out
                // or threw.
                Application.Current.Dispatcher.Invoke(() => PerformSync(syncDateTime, isManualSync: false));
            });

        }


        /// <summary>
        /// Caps the window to the working area, in device-independent units, and centres it. Width
        /// is not changed here, only capped by MaxWidth.
        /// </summary>
        private void ApplySizing()
        {
            var wa = NorreRio.Helpers.MonitorUtil.GetWorkingAreaDip(this);

            MaxHeight = wa.Height;
            MaxWidth = wa.Width;

            // keep bottom buttons visible on small screens
            Height = Math.Max(MinHeight, wa.Height * 0.90);

            // Centring uses the current Width and the new Height. Example: with a working area
            // 1080 high and a MinHeight below 972, Height becomes 1080 × 0.90 = 972, and Top
            // becomes wa.Top + (1080 − 972) / 2 = wa.Top + 54.
            Left = wa.Left + (wa.Width - Width) / 2;
            Top = wa.Top + (wa.Height - Height) / 2;
        }


        private void InitializeSyncTimer(int intervalMinutes)
        {
            _syncTimer = new DispatcherTimer();
            // The interval in minutes is read once, here at startup. Editing the text box later
            // does not change the timer, nor the next-sync time shown and saved.
            _syncTimer.Interval = TimeSpan.FromMinutes(intervalMinutes);
            _syncTimer.Tick += SyncTimer_Tick;
            _syncTimer.Start();
        }

        private void SyncTimer_Tick(object sender, EventArgs e)
        {
            // Uses the same timestamp format as the startup run. A tick that lands while a run is
            // in progress is dropped by PerformSync's button check.
            string syncDateTime = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            PerformSync(syncDateTime, isManualSync: false);
        }


        /// <summary>
        /// The unified sync mode, decided per company in strict priority order;
        /// the earlier check always wins.
        /// </summary>
        private enum PayrollSyncMode
        {
            Incremental,              // scheduled sync
            DesktopCurrentPeriodFull, // manual sync
            OnlinePeriodForwardFull,  // company requested a full sync online
            Reset,                    // company requested a reset
            Automatic,
            Manual,
            Bidirectional
        }

        /// <summary>
        /// Example: a company whose key is in both resetKeys and onlineFullSyncKeys gets Reset. A
        /// company in neither set gets DesktopCurrentPeriodFull on a manual run and Incremental
        /// otherwise. Key lookups use each HashSet's own comparer.
        /// </summary>
        private PayrollSyncMode GetPayrollSyncMode(Company company, bool isManualSync, HashSet<string> onlineFullSyncKeys, HashSet<string> resetKeys)
        {
            if (resetKeys.Contains(company.CompanyKey))
            {
                return PayrollSyncMode.Reset;
            }
            if (onlineFullSyncKeys.Contains(company.CompanyKey))
            {
                return PayrollSyncMode.OnlinePeriodForwardFull;
            }
            if (isManualSync)
            {
                return PayrollSyncMode.DesktopCurrentPeriodFull;
            }
            return PayrollSyncMode.Incremental;
        }

        /// <summary>
        /// Async void, so callers never see when a run ends or whether it failed. The buttons stay
        /// disabled while a run is in progress, and a call made meanwhile (a timer tick, the tray
        /// menu) starts no second run.
        /// </summary>
        private async void PerformSync(string syncDateTime, bool isManualSync)
        {
            // ResyncButton doubles as the busy flag, since it is disabled only while a run is in
            // progress. The shown callers run on the UI thread, so this check and the disabling
            // below happen before the first await without interleaving.
            if (!ResyncButton.IsEnabled) return;
            try
            {
                ResyncButton.IsEnabled = false;
                ResyncButtonFull.IsEnabled = false;
                QuitButton.IsEnabled = false;

                LogActivity(isManualSync
                    ? "--------------------------------------------------------------- Full synchronization started --------------------------------------------------------------------"
                    : "------------------------------------------------------------ Scheduled synchronization started ------------------------------------------------------------------");

                // Cleared before any step runs, so a value left over from a previous run cannot
                // let this run pass the local-server check.
                localApiOk = false;
                UpdateProgress(0);

                // companies drives every later step. The two key sets are passed on to most of the
                // later steps alongside isManualSync.
                var (companies, onlineFullSyncKeys, resetKeys) = await RetrieveCompanyAndDivisionDataAsync();

                // With no companies, the labels still advance as if a run had finished. Example:
                // with a 30-minute interval at 14:00, Next Sync shows 14:30.
                if (companies.Count == 0)
                {
                    LogActivity("No companies found for synchronization. Exiting sync process.");
                    UpdateProgress(0);
                    _lastSyncTime = DateTime.Now;
                    LastSyncLabel.Content = $"Last Sync at:  {_lastSyncTime}";
                    DateTime nextSyncTimeNoCompanies = _lastSyncTime.Add(_syncTimer.Interval);
                    NextSyncCountdownLabel.Content = $"Next Sync at:  {nextSyncTimeNoCompanies}";

                    LogActivity(isManualSync
                        ? "--------------------------------------------------------------- Full synchronization aborted  ------------------------------------------------------------------"
                        : "------------------------------------------------------------ Scheduled synchronization aborted -----------------------------------------------------------------");
                    // The buttons are re-enabled here before returning, and the finally block sets
                    // them again.
                    ResetProgress();
                    ResyncButton.IsEnabled = true;
                    ResyncButtonFull.IsEnabled = true;
                    QuitButton.IsEnabled = true;
                    return;
                }
                UpdateProgress(5);

                // Deleted records are processed before any upload.
                await DeleteDeletedRecordsAsync(companies);

                // This is the same early exit as the empty case, but it is reached only after the
                // deleted-record step has already run.
                if (!localApiOk) // Fail gracefully
                {
                    LogActivity("Local server cannot be found. Exiting sync process.");
                    UpdateProgress(0);
                    _lastSyncTime = DateTime.Now;
                    LastSyncLabel.Content = $"Last Sync at:  {_lastSyncTime}";
                    DateTime nextSyncTimeNoCompanies = _lastSyncTime.Add(_syncTimer.Interval);
                    NextSyncCountdownLabel.Content = $"Next Sync at:  {nextSyncTimeNoCompanies}";

                    LogActivity(isManualSync
                        ? "--------------------------------------------------------------- Full synchronization aborted  ------------------------------------------------------------------"
                        : "------------------------------------------------------------ Scheduled synchronization aborted -----------------------------------------------------------------");
                    ResetProgress();
                    ResyncButton.IsEnabled = true;
                    ResyncButtonFull.IsEnabled = true;
                    QuitButton.IsEnabled = true;
                    return;
                }
                UpdateProgress(10);

                // The remaining steps run strictly one after another, each over all companies. A
                // throw from any of them skips every later step, including the sync-time saves at
                // the end.
                await DeleteLeaveRecordsAsync(companies, isManualSync, syncDateTime, onlineFullSyncKeys, resetKeys);
                UpdateProgress(11);

                await DeleteAdvanceRecordsAsync(companies, syncDateTime);
                UpdateProgress(12);
                await DeleteGoalReviewAsync(companies, syncDateTime);
                UpdateProgress(13);
                await DeleteNoticesRecordsAsync(companies, syncDateTime);
                UpdateProgress(14);
                await DeleteNoticeEmployeesRecordsAsync(companies, syncDateTime);
                UpdateProgress(15);
                await DeleteSuggestionAsync(companies, syncDateTime);
                UpdateProgress(16);
                await UploadDivisionsAsync(companies);
                UpdateProgress(17);
                await UploadEmployeesAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(20);
                await UploadLeaveBalancesAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);

                UpdateProgress(25);
                await SynchronizePayrollDataAsync(
                    companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(30);

                await SynchronizeTrainingsAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(35);
                await SynchronizeContractsAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(40);
                await SynchronizeAdvancesAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(45);
                await UploadLeaveRecordsAsync(companies, isManualSync, syncDateTime, onlineFullSyncKeys, resetKeys);
                UpdateProgress(50);
                await DownloadUnsyncedApplicationsAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(55);
                await DownloadUnsyncedEmployeeDataAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(60);
                await SynchronizeDeletedEmployeeGoalsAsync(companies);
                UpdateProgress(61);
                await SynchronizeDeletedGoalTypesAsync(companies);
                UpdateProgress(62);
                await SynchronizeDeletedGoalCategoriesAsync(companies);
                UpdateProgress(63);

                await SynchronizeGoalProgressAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(65);
                await SynchronizeEmployeeGoalGradesAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(66);
                await SynchronizeGoalCategoriesAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(67);
                await SynchronizeGoalTypesAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(68);
                await SynchronizeEmployeeGoalsAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);

                UpdateProgress(70);
                await SynchronizeEmployeeGoalsReviewsAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(72);
                await SynchronizeAssignmentStatusAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(73);
                await SynchronizeAssignmentTypesAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(74);
                await SynchronizeAssignmentVehiclesAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(75);
                await SynchronizeAssignmentClientsAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(76);
                await SynchronizeWorkAssignmentsAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(77);
                await SynchronizeDeletedWorkAssignmentsAsync(companies);
                UpdateProgress(78);
                await SynchronizeDeletedAssignmentClientsAsync(companies);
                UpdateProgress(79);
                await SynchronizeSuggestionsAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(80);
                await SynchronizeCommendationsAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(81);
                await SynchronizeDisciplinarysAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(82);
                await SynchronizeNoticesAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(83); 
                await SynchronizeNoticeEmployeesAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(84);

                await SynchronizePostingPeriodsAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(85);
                await SynchronizePostingGroupsAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(86);
                await SynchronizeEDCodesAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(87);
                await SynchronizeBenefitCodesAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(88);
                await SynchronizeDepartmentsAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(89);
                await SynchronizePayPointsAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(90);
                await SynchronizePensionProvidersAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(91);
                await SynchronizeCurrencyAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(92);
                await SynchronizeMasterDataAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(94);
                await UpdateBenefitPostingsAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                UpdateProgress(95);
                // Unlike its neighbours, this step takes syncDateTime as its last argument.
                await SyncPayrollTranPostings(companies, isManualSync, onlineFullSyncKeys, resetKeys, syncDateTime);

                UpdateProgress(98);
                // Runs after every upload, download and synchronize step of this run.
                await DeleteUnusedDivisionsAsync(companies);
                UpdateProgress(99);

                // These two calls are reached only if every earlier step completed without
                // throwing.
                await UpdateLastSyncTimeAsync(companies, syncDateTime, isManualSync, onlineFullSyncKeys, resetKeys);
                await SaveApiPostingSyncTimeAsync(companies, syncDateTime);

                UpdateProgress(100);
                _lastSyncTime = DateTime.Now;
                LastSyncLabel.Content = $"Last Sync at:  {_lastSyncTime}";
                // The next-sync time is derived from the timer interval and the finish time, not
                // from when the timer will actually tick next.
                DateTime nextSyncTime = _lastSyncTime.Add(_syncTimer.Interval);
                NextSyncCountdownLabel.Content = $"Next Sync at:  {nextSyncTime}";

                LogActivity(isManualSync
                    ? "--------------------------------------------------------------- Full synchronization finished  ------------------------------------------------------------------"
                    : "------------------------------------------------------------ Scheduled synchronization finished -----------------------------------------------------------------");

                ResetProgress();
            }
            catch (Exception ex)
            {
                // Only the message text is logged. The progress bar is cleared, and the last and
                // next sync labels keep their previous values.
                LogActivity("Error during synchronization: " + ex.Message);
                ResetProgress();
            }
            finally
            {
                // Runs on every exit path, including the early returns and exceptions, so the
                // buttons, and with them the busy check, are released again.
                ResyncButton.IsEnabled = true;
                ResyncButtonFull.IsEnabled = true;
                QuitButton.IsEnabled = true;
            }
        }


        /// <summary>
        /// Sets both the bar and its text label. During a successful run the values only increase,
        /// from 0 to 100.
        /// </summary>
        private void UpdateProgress(int percentage)
        {
            SyncProgressBar.Value = percentage;
            ProgressPercentageLabel.Text = $"{percentage}%";
        }
        private void ResetProgress()
        {
            // The label is cleared to an empty string rather than "0%", so an idle window looks
            // different from a run that has just started.
            SyncProgressBar.Value = 0;
            ProgressPercentageLabel.Text = string.Empty;
        }

        /// <summary>
        /// Drops the sub-second part and the Kind. Example: 25,000,000 ticks (2.5 s) minus
        /// 25,000,000 % 10,000,000 = 5,000,000 leaves 20,000,000 ticks, exactly 2 s. A Utc or Local
        /// input comes back as Unspecified.
        /// </summary>
        private static DateTime TruncateToSeconds(DateTime dt)
             => new DateTime(dt.Ticks - (dt.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Unspecified);

        /// <summary>
        /// Nullable overload. Null stays null, and any other value is truncated the same way as
        /// above.
        /// </summary>
        private static DateTime? TruncateToSeconds(DateTime? dt)
        {
            if (dt == null)
            {
                return null;
            }
            var d = dt.Value;
            return new DateTime(d.Ticks - (d.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Unspecified);
        }
    }

}
