using System.Windows.Controls.Primitives;

namespace NorreRio.Services
{
    /// <summary>
    /// Pause state of the SQL-bridge send loop.
    /// </summary>
    public enum SendProgressMode
    {
        Running,
        Paused
    }

    public static class SendOrchestration
    {
        /// <summary>
        /// Sending runs while the send toggle is checked; it halts once the toggle is released or
        /// the token source is cancelled.
        /// </summary>
        public static bool ShouldHaltSending(ToggleButton toggle, CancellationTokenSource? cts) =>
            toggle.IsChecked != true || cts?.IsCancellationRequested == true;
    }
}
