/*
 * Lays out a CustomerDisplayState as exactly rows strings, each padded to cols width as measured
 * by TextWidth. Which lines appear depends on the mode and on whether there is room for a second
 * row. Labels are looked up as "Display." plus a key. Pair aligns an amount to the right of a
 * label, and Center indents a single text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using MireBex.Core.Printing;

namespace MireBex.Core.Devices
{
	public static class LineDisplayLayout
	{
		public static string[] Build(CustomerDisplayState state, int cols, int rows, DisplayText text)
		{
			// T reads text only when it is called, so the null replacement on the next line also
			// applies to it.
			string T(string key)	{return text.Translate("Display." + key);}
			text = text ?? new DisplayText();
			cols = Math.Max(1, cols);
			rows = Math.Max(1, rows);
			state = state ?? CustomerDisplayState.Idle();
			var lines = new List<string>();
			switch (state.Mode) {
			case DisplayMode.Cart:
				if (rows == 1) {
					lines.Add(Pair(T("Total"), text.Amount(state.Total), cols));
					break;
				}
				var last = state.LastItemName ?? "";
				// A quantity of 0 or 1 adds no prefix; 2.5 gives "2.5 x Apples".
				if (state.LastItemQuantity != 1 && state.LastItemQuantity != 0)
					last = state.LastItemQuantity.ToString("0.###", CultureInfo.InvariantCulture) + " x " + last;
				lines.Add(Pair(last, text.Amount(state.LastItemAmount), cols));
				lines.Add(Pair(T("Total"), text.Amount(state.Total), cols));
				break;
			case DisplayMode.Due:
				lines.Add(Pair(T("Due"), text.Amount(state.Total), cols));
				break;
			case DisplayMode.Change:
				// A negative total shows only the payout line.
				if (state.Total < 0)
					lines.Add(Pair(T("Payout"), text.Amount(state.Change), cols));
				else if (rows == 1)
					lines.Add(Pair(T("Change"), text.Amount(state.Change), cols));
				else {
					lines.Add(Pair(T("Paid"), text.Amount(state.Paid), cols));
					lines.Add(Pair(T("Change"), text.Amount(state.Change), cols));
				}
				break;
			case DisplayMode.Closed:
				lines.Add(Center(T("Closed"), cols));
				break;
			// Idle and any other mode land here. Lines beyond rows are dropped, so a one-row
			// display shows only the welcome line.
			default:
				lines.Add(Center(T("Welcome"), cols));
				var store = text.StoreName() ?? "";
				if (store.Length > 0)
					lines.Add(Center(store, cols));
				break;
			}
			var ret = new string[rows];
			for (int i = 0; i < rows; i ++)
				ret[i] = TextWidth.PadRight(i < lines.Count ? lines[i] : "", cols);
			return ret;
		}
		public static string Pair(string left, string right, int cols)
		{
			// The amount is cut to fit first, and the label gets what is left minus one space.
			// With 20 columns and "12.50", the label may use 14 and the gap fills to 20. If the
			// amount fills the width, the label is empty.
			right = TextWidth.Cut(right ?? "", cols);
			int leftMax = cols - TextWidth.Of(right) - 1;
			left = leftMax > 0 ? TextWidth.Cut(left ?? "", leftMax) : "";
			int gap = cols - TextWidth.Of(left) - TextWidth.Of(right);
			return left + new string(' ', Math.Max(0, gap)) + right;
		}
		public static string Center(string s, int cols)
		{
			s = TextWidth.Cut(s ?? "", cols);
			// The indent is (cols - width) / 2, rounded down: "Welcome" on 20 columns gets 6
			// spaces. The right side is padded later by Build.
			return new string(' ', (cols - TextWidth.Of(s)) / 2) + s;
		}
	}
}
