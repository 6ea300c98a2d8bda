/*
 * Holds one monitor's number, pixel bounds and primary flag, labelled like "#2 1920×1080".
 */
using MireBex.Infrastructure;

namespace MireBex.Devices
{
    public struct MonitorInfo
    {
        public int Number;
        public System.Windows.Int32Rect Bounds;
        public bool IsPrimary;
        public string Description => $"#{Number} {Bounds.Width}×{Bounds.Height}";
    }
}
