namespace MireBex.Infrastructure
{
    /// <summary>The stock state words the tiles and the inventory list share.</summary>
    public static class StockStateConverter
    {
        /// <summary>"untracked", "out", "low" (at or below the store's threshold) or "ok".</summary>
        public static string StateOf(bool tracked, decimal available) =>
            !tracked ? "untracked"
            : available <= 0 ? "out"
            : available <= AppHost.Store.LowStockThreshold ? "low" : "ok";
    }
}
