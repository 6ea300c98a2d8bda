using System;

namespace MireBex.Infrastructure
{
    /// <summary>The named report periods and how they read. Nothing here knows the screen - it
    /// takes the selected period and the two date boxes, picks their dates and says what they cover.</summary>
    public static class Periods
    {
        /// <summary>The first day of the week holding <paramref name="day"/>, as the active language counts weeks.</summary>
        public static DateTime WeekStart(DateTime day)
        {
            // Adding 7 keeps the left side non-negative before the modulo. For a Sunday with a
            // Monday week start, (0 - 1 + 7) % 7 = 6 days back.
            int back = ((int)day.DayOfWeek - (int)Loc.Culture.DateTimeFormat.FirstDayOfWeek + 7) % 7;
            return day.Date.AddDays(-back);
        }

        /// <summary>A named period as a from/to range - to being excluded.
        /// Null from and to mean everything.</summary>
        public static void Resolve(string period, DateTime customFrom, DateTime customTo,
                                   out DateTime? from, out DateTime? to)
        {
            var today = DateTime.Today;
            var monthStart = new DateTime(today.Year, today.Month, 1);
            // Every period's end is exclusive, so today's sales count up to midnight tonight.
            to = today.AddDays(1);   // up to the end of today
            switch (period)
            {
                case "yesterday": from = today.AddDays(-1); to = today; break;
                case "week":      from = WeekStart(today); break;
                case "month":     from = monthStart; break;
                case "lastMonth": from = monthStart.AddMonths(-1); to = monthStart; break;
                // Today is one of the seven days, so the start is six days back, not seven.
                case "last7":     from = today.AddDays(-6); break;
                case "last30":    from = today.AddDays(-29); break;
                // Both ends are cut to whole days, and the later one is pushed a day forward so
                // that day is included.
                case "custom":
                    DateTime a = customFrom.Date, b = customTo.Date;   // the two boxes in either order is one period
                    from = a <= b ? a : b;
                    to = (a <= b ? b : a).AddDays(1);
                    break;
                case "all":       from = null; to = null; break;
                // An unknown or empty period name means today.
                default:          from = today; break;
            }
        }

        /// <summary>
        /// A single day (to exactly one day after from) reads in the long date form. Otherwise the
        /// inclusive last day, to minus one, is shown. This expects from and to to be set, not the
        /// null pair from "all".
        /// </summary>
        public static string Describe(DateTime from, DateTime to)
            => from == to.AddDays(-1)
                ? from.ToString("D", Loc.Culture)
                : from.ToString("d", Loc.Culture) + " – " + to.AddDays(-1).ToString("d", Loc.Culture);
    }
}
