// Stand-in for the host application's SDK: just what the timing-table plug-in calls.
using System.Collections.Generic;
using System.Linq;

namespace TMAnalyzer.Core.Helper;

public static class MathUtils
{
    /// <summary>Every divisor of n, ascending.</summary>
    public static List<int> DividerOf(int n)
        => Enumerable.Range(1, n).Where(d => n % d == 0).ToList();

    /// <summary>The mean; NaN for no values.</summary>
    public static double Avg(this IEnumerable<double> values)
        => values.DefaultIfEmpty(double.NaN).Average();
}
