/*
 * Plain data for one chip: icon key, text, tooltip and an attention flag.
 */
namespace MireBex.ViewModels
{
    public class HeroChip
    {
        public string IconKey { get; set; }
        public string Text { get; set; }
        public string Tip { get; set; }
        public bool Attention { get; set; }
    }
}
