// Part of the stand-in host: reads the example's plain CSV measurement file (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using TMAnalyzer.Model.Measurements;
using TMAnalyzer.Model.SystemSettings;

namespace TimingTableExample;

public static class MeasurementFile
{
    public static Measurement Load(string path, bool statistics)
        => Parse(File.ReadLines(path), statistics, path);

    /// <summary>
    /// One record a line, invariant culture, '#' starts a comment. With statistics, every task that
    /// has activations gets a statistic of all its netto runtimes.
    /// </summary>
    public static Measurement Parse(IEnumerable<string> lines, bool statistics, string source = "measurement")
    {
        var project = new Project();
        var tasks = project.SystemSetting.Tasks;
        var hyperperiods = new List<Hyperperiod?>();
        var netto = new Dictionary<int, List<double>>();
        int number = 0;
        foreach (var line in lines)
        {
            number++;
            var f = line.Split('#')[0].Split(',').Select(s => s.Trim()).ToArray();
            try
            {
                switch (f[0])
                {
                    case "": break;
                    case "hyperperiod": project.HyperperiodLength = Ms(f[1]); break;
                    case "task": tasks.Add(f.Length == 2 ? new OsTaskEmpty(Id(f[1])) : new OsTask(Id(f[1]), f[2], Ms(f[3]))); break;
                    case "sync": project.SystemSetting.SyncTask = tasks.First(t => t.Id == Id(f[1])); break;
                    case "act":
                        int h = Id(f[1]), task = Id(f[2]);
                        while (hyperperiods.Count <= h) hyperperiods.Add(null);
                        // Three fields: an entry that is not an activation.
                        var activation = f.Length == 3 ? null : new TaskActivation(Ms(f[3]), Ms(f[4]), Ms(f[5]));
                        (hyperperiods[h] ??= new Hyperperiod()).Table(task).Add(activation);
                        if (activation != null) (netto.TryGetValue(task, out var list) ? list : netto[task] = new()).Add(activation.NettoRuntime);
                        break;
                    default: throw new FormatException($"unknown record '{f[0]}'");
                }
            }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException or InvalidOperationException)
            {
                throw new FormatException($"{source}, line {number}: {e.Message}", e);
            }
        }

        var measurement = new Measurement(project, hyperperiods) { HasStatistic = statistics };
        if (statistics)
        {
            // Indexed by task id, so the array reaches the highest id of a task.
            measurement.HyperperiodStatistics = new TaskStatistic?[tasks.Select(t => t.Id + 1).DefaultIfEmpty(0).Max()];
            foreach (var (task, runtimes) in netto.Where(n => n.Key < measurement.HyperperiodStatistics.Length))
                measurement.HyperperiodStatistics[task] = new TaskStatistic(runtimes);
        }
        return measurement;
    }

    private static int Id(string text) => int.Parse(text, CultureInfo.InvariantCulture);
    private static double Ms(string text) => double.Parse(text, CultureInfo.InvariantCulture);
}
