using System;

using Avalonia.Media;

namespace TMAnalyzer.Views.TimingTable.Avalonia;

/// <summary>
/// Cell fill: <c>(netto - referenceNetto) / referenceNetto / 2</c>, clamped to <c>[-1, 1]</c>,
/// shaped by <c>Math.Pow</c>, mapped blue → green → red.
/// </summary>
internal static class ColorGradient {
    public static Color BlueToRed(double percent, double pow) {
        if (double.IsNaN(percent))
            return Colors.Black;

        // Values outside [-1, 1] are clamped first, so Math.Pow only sees a base in [0, 1]; a
        // netto of four times the reference gives 1.5 and draws as full red.
        percent = Math.Clamp(percent, -1, 1);
        if (percent < 0)
            percent = Math.Pow(1 + percent, pow) - 1;
        else
            percent = 1 - Math.Pow(1 - percent, pow);

        // Each channel is a tent peaking at 1.5 and clipped by Channel, so 0 gives r 0.5, g about
        // 1.46, b 0.5: green with some grey.
        double r = percent > 0.5 ? -(percent - 0.5) * 2 + 1.5 : (percent - 0.5) * 2 + 1.5;
        double g = percent > -0.02 ? -(percent + 0.02) * 2 + 1.5 : (percent + 0.02) * 2 + 1.5;
        double b = percent > -0.5 ? -(percent + 0.5) * 2 + 1.5 : (percent + 0.5) * 2 + 1.5;

        static byte Channel(double v) => (byte)Math.Clamp((int)(v * 255), 0, 255);

        return Color.FromRgb(Channel(r), Channel(g), Channel(b));
    }
}
