/*
 * Compares two table rows column by column and returns the first nonzero result. CompareNatural
 * handles the text case. It walks both strings with separate indices, compares runs of digits as
 * whole numbers and other characters one at a time, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// Orders the rows of a view table by the given columns, the first deciding first: number columns by value,
    /// text columns in natural order (the digit runs as numbers: "A2" before "A10"), case ignored.
    /// </summary>
    internal class NaturalSortRowComparer : IComparer<DataRow>
    {
        private readonly IList<string> _columns;

        public NaturalSortRowComparer(IList<string> columns)
        {
            _columns = columns;
        }

        public int Compare(DataRow x, DataRow y)
        {
            foreach (var column in _columns)
            {
                var a = x[column];
                var b = y[column];
                int result;
                // If either side is text or DBNull, both sides are compared as text; a non-string
                // side becomes "", so a null sorts before any non-empty text.
                if (a is string || b is string || a is DBNull || b is DBNull)
                {
                    result = CompareNatural(a as string ?? "", b as string ?? "");
                }
                else
                {
                    // Both values must convert to double; a value with no such conversion throws
                    // here.
                    result = Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
                }
                if (result != 0)
                {
                    return result;
                }
            }
            // Equal on every column, or no columns given, counts as equal.
            return 0;
        }

        internal static int CompareNatural(string a, string b)
        {
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int si = i, sj = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    // Leading zeros are trimmed, so "007" equals "7". The longer run is then the
                    // bigger number and equal lengths compare ordinally, so long runs never
                    // overflow: "2" against "10" is length 1 against 2, putting "A2" first.
                    var na = a.Substring(si, i - si).TrimStart('0');
                    var nb = b.Substring(sj, j - sj).TrimStart('0');
                    var result = na.Length != nb.Length ? na.Length.CompareTo(nb.Length) : string.CompareOrdinal(na, nb);
                    if (result != 0)
                    {
                        return result;
                    }
                }
                else
                {
                    // Upper-casing makes "a" equal "A".
                    var result = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                    if (result != 0)
                    {
                        return result;
                    }
                    i++;
                    j++;
                }
            }
            // Once one string ends, the one with more left is greater: "A" sorts before "A1".
            // "A07" against "A7" ends with nothing left on either side, so the result is 0.
            return (a.Length - i).CompareTo(b.Length - j);
        }
    }
}
