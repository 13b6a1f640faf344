using System.Globalization;
using System.Text.RegularExpressions;

namespace DorriLio.Library.Import;

/// <summary>Reading AutoEq measurements and ParametricEQ.txt profiles, and fitting
/// per-band gains that bring a measured response to a target curve.</summary>
public static partial class AutoEq
{
    public const int ShapePeak = 0, ShapeLowShelf = 1, ShapeHighShelf = 2;

    /// <summary>One measured point of an AutoEq CSV (<c>frequency,dB</c> rows; lines that don't parse are skipped).</summary>
    public sealed record FrPoint(double Frequency, double Db);

    /// <summary>An AutoEq ParametricEQ.txt: preamp in dB and PK/LSC/HSC filter lines mapped onto
    /// the listening layer's filter band shapes (0 = peaking, 1 = low shelf, 2 = high shelf).</summary>
    public sealed record ParametricProfile(double PreampDb, List<ParametricBand> Bands);

    public sealed record ParametricBand(double Frequency, double GainDb, double Q, int Shape);

    /// <summary>
    /// The number pattern accepts strings like "1.2.3", which would make double.Parse throw.
    /// </summary>
    [GeneratedRegex(@"^Preamp:\s*(-?[\d.]+)\s*dB", RegexOptions.Multiline)]
    private static partial Regex PreampLine();

    /// <summary>
    /// Disabled filters (OFF) and malformed lines simply don't match and are skipped.
    /// </summary>
    [GeneratedRegex(@"^Filter\s+\d+:\s*ON\s+(PK|LSC|HSC)\s+Fc\s+(-?[\d.]+)\s*Hz\s+Gain\s+(-?[\d.]+)\s*dB\s+Q\s+(-?[\d.]+)", RegexOptions.Multiline)]
    private static partial Regex FilterLine();

    public static List<FrPoint> ParseFrequencyResponse(string csv)
    {
        List<FrPoint> response = new();
        foreach (string raw in csv.Split('\n'))
        {
            // Trim drops the carriage return of CRLF files and surrounding spaces; any columns
            // past the second are ignored.
            string[] fields = raw.Trim().Split(',');
            if (fields.Length >= 2
                && double.TryParse(fields[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double frequency)
                && double.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double db))
            {
                response.Add(new FrPoint(frequency, db));
            }
        }
        return response;
    }

    /// <summary>
    /// Assumes points are sorted by ascending frequency and all frequencies are positive, since the
    /// log needs that.
    /// </summary>
    private static double SampleDb(List<FrPoint> response, double frequency)
    {
        // An empty curve samples as 0 dB everywhere.
        if (response.Count == 0) return 0;
        // Frequencies outside the measured range hold the nearest end value rather than
        // extrapolating.
        if (frequency <= response[0].Frequency) return response[0].Db;
        if (frequency >= response[^1].Frequency) return response[^1].Db;
        for (int i = 1; i < response.Count; i++)
        {
            if (response[i].Frequency >= frequency)
            {
                FrPoint left = response[i - 1], right = response[i];
                // Fraction of the way between the neighbours on a log-frequency axis, so 1 kHz
                // between 500 Hz and 2 kHz gives t = 0.5.
                double t = (Math.Log(frequency) - Math.Log(left.Frequency)) / (Math.Log(right.Frequency) - Math.Log(left.Frequency));
                return left.Db + t * (right.Db - left.Db);
            }
        }
        return response[^1].Db;
    }

    /// <summary>Per-band gains fit onto the first <paramref name="bandCount"/> octave centres
    /// (31.5 Hz to 16 kHz): target minus own, sampled off the measured curves at five log steps
    /// spanning the octave around each centre and averaged, clamped to ±12 dB and rounded to
    /// 0.1 dB; the preamp is the negative of the largest positive band gain.</summary>
    public static ParametricProfile FitSimulationProfile(List<FrPoint> own, List<FrPoint> target, int bandCount = 10)
    {
        double[] layout = [31.5, 63, 125, 250, 500, 1000, 2000, 4000, 8000, 16000];
        List<ParametricBand> bands = new();
        foreach (double fc in layout.Take(bandCount))
        {
            double lower = fc / Math.Sqrt(2), upper = fc * Math.Sqrt(2), gain = 0;
            for (int step = 0; step < 5; step++)
            {
                // Five points from fc/√2 to fc·√2, evenly spaced in log frequency; for fc = 1000
                // they are about 707, 841, 1000, 1189 and 1414 Hz.
                double f = lower * Math.Pow(upper / lower, step / 4.0);
                gain += SampleDb(target, f) - SampleDb(own, f);
            }
            // Clamping applies to the averaged gain, so one deep notch within the octave is
            // diluted before the ±12 dB limit.
            double clamped = Math.Clamp(gain / 5, -12, 12);
            // Every fitted band is a peaking filter with Q 1.41.
            bands.Add(new ParametricBand(fc, Math.Round(clamped, 1), 1.41, ShapePeak));
        }
        // Throws on an empty band list, which happens when bandCount is zero or negative.
        double boost = bands.Max(b => b.GainDb);
        // Cutting by the largest boost keeps the summed peak at or below 0 dB; when nothing is
        // boosted the preamp stays at 0.
        return new ParametricProfile(boost > 0 ? -Math.Round(boost, 1) : 0, bands);
    }

    public static ParametricProfile ParseParametricEq(string text)
    {
        double preamp = 0;
        Match pre = PreampLine().Match(text);
        // Without a Preamp line the profile has 0 dB preamp.
        if (pre.Success) preamp = double.Parse(pre.Groups[1].Value, CultureInfo.InvariantCulture);

        List<ParametricBand> bands = new();
        foreach (Match m in FilterLine().Matches(text))
        {
            // Any PK line maps to peaking; lines with other filter types never match the pattern
            // and are dropped.
            int shape = m.Groups[1].Value switch { "LSC" => ShapeLowShelf, "HSC" => ShapeHighShelf, _ => ShapePeak };
            bands.Add(new ParametricBand(
                double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
                double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture),
                double.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture),
                shape));
        }
        return new ParametricProfile(preamp, bands);
    }
}
