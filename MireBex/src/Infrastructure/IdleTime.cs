using System;
using System.Runtime.InteropServices;

namespace MireBex.Infrastructure
{
    /// <summary>
    /// OS-level user idle time (GetLastInputInfo). Input in any other application counts too.
    /// </summary>
    public static class IdleTime
    {
        /// <summary>
        /// Reports the last input of the whole session, not just this app.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LastInputInfo info);

        /// <summary>
        /// Layout must match the native struct: a size field followed by a tick count.
        /// </summary>
        private struct LastInputInfo
        {
            public uint Size;
            public uint Time;
        }

        /// <summary>Time since the last keyboard/mouse input anywhere on the system.</summary>
        public static TimeSpan Current
        {
            get
            {
                // The API rejects the call unless Size is set to the struct size first.
                var info = new LastInputInfo
                {
                    Size = (uint)Marshal.SizeOf(typeof(LastInputInfo)),
                };
                // On failure idle is reported as zero, so an auto-lock never fires off a failed
                // call.
                if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
                unchecked
                {
                    // Tick counter wraps every ~49 days; uint subtraction absorbs the wrap so
                    // the result is correct modulo 2^32 (~49 days) — plenty for an idle timeout.
                    uint elapsed = (uint)Environment.TickCount - info.Time;
                    // Example: with ticks at 5 and last input at 4294967291 (just before a wrap),
                    // elapsed is 10 ms.
                    return TimeSpan.FromMilliseconds(elapsed);
                }
            }
        }
    }
}
