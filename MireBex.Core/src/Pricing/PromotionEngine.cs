using System;
using System.Linq;
using MireBex.Core.Common;
using MireBex.Core.Models;
namespace MireBex.Core.Pricing
{
    /// <summary>
    /// Which lines a promotion reaches: every line, or those whose product or
    /// category id is in its comma-separated lists.
    /// </summary>
    public static class PromotionEngine
    {
        public static bool Matches(Promotion p, CartLine l)
        {
            // A global promotion matches every line, manual and deposit lines included.
            if (p.AppliesToAll) return true;
            return Contains(p.ProductIds, l.ProductId) || Contains(p.CategoryIds, l.CategoryId);
        }

        private static bool Contains(string csv, string id)
        {
            // An empty id never matches, so manual lines without a category are reached only by
            // global promotions.
            return !string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(csv) &&
                   csv.Split(',').Any(x => x.Trim() == id);
        }
    }
}
