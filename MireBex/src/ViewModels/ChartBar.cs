/*
 * Plain data for one chart bar: label, shown value, height, tooltip and a today flag.
 */
namespace MireBex.ViewModels
{
    public class ChartBar
    {
        public string Label { get; set; }
        public string ValueText { get; set; }
        public double Height { get; set; }
        public string Tip { get; set; }
        public bool IsToday { get; set; }
    }
}
