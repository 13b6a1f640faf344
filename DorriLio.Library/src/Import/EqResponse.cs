namespace DorriLio.Library.Import;

/// <summary>Analytic magnitude of a layer's equalization - RBJ cookbook peaking biquads, summed in
/// dB with the preamp. No DSP, no AudioEngine reference.</summary>
public static class EqResponse
{
    public readonly record struct Band(double Frequency, double GainDb, double Q);

    /// <param name="bands">Active bands of the layer (zero gain or zero frequency skipped).</param>
    public static double MagnitudeDb(IReadOnlyList<Band> bands, double preampDb, double sampleRate, double frequency)
    {
        // Band responses are in dB, so the cascade's total is the preamp plus the sum of each
        // band's gain.
        double db = preampDb;
        foreach (Band band in bands)
            db += BandMagnitudeDb(band, sampleRate, frequency);
        return db;
    }

    public static double BandMagnitudeDb(Band band, double sampleRate, double frequency)
    {
        // Bands at or above Nyquist, at zero frequency or with zero gain contribute nothing.
        if (band.GainDb == 0 || band.Frequency <= 0 || band.Frequency >= sampleRate / 2)
            return 0;
        // Normalized biquad H(z) = (b0 + b1 z^-1 + b2 z^-2) / (1 + a1 z^-1 + a2 z^-2).
        double a = Math.Pow(10, band.GainDb / 40);
        double w0 = 2 * Math.PI * band.Frequency / sampleRate;
        double cosw0 = Math.Cos(w0);
        // Q is floored at 0.05 so a zero or negative Q can't divide by zero or flip the bandwidth.
        double alpha = Math.Sin(w0) / (2 * Math.Max(band.Q, 0.05));
        double b0 = 1 + alpha * a, b1 = -2 * cosw0, b2 = 1 - alpha * a;
        double a0 = 1 + alpha / a, a1 = -2 * cosw0, a2 = 1 - alpha / a;
        // Dividing through by a0 leaves the denominator's leading coefficient at 1, as the
        // transfer function below expects.
        b0 /= a0; b1 /= a0; b2 /= a0;
        double normA1 = a1 / a0, normA2 = a2 / a0;

        double w = 2 * Math.PI * frequency / sampleRate;
        double cos1 = Math.Cos(w), cos2 = Math.Cos(2 * w), sin1 = Math.Sin(w), sin2 = Math.Sin(2 * w);
        // Evaluates the numerator and denominator on the unit circle at z = e^{jw}.
        double reNum = b0 + b1 * cos1 + b2 * cos2, imNum = -(b1 * sin1 + b2 * sin2);
        double reDen = 1 + normA1 * cos1 + normA2 * cos2, imDen = -(normA1 * sin1 + normA2 * sin2);
        double mag = Math.Sqrt((reNum * reNum + imNum * imNum) / (reDen * reDen + imDen * imDen));
        return 20 * Math.Log10(mag);
    }

    /// <summary>Logarithmic frequency grid.</summary>
    public static double[] LogFrequencies(double from, double to, int count)
    {
        double[] grid = new double[count];
        // count must be at least 2; a count of 1 divides by zero and gives NaN for the only point.
        double logFrom = Math.Log(from), step = (Math.Log(to) - logFrom) / (count - 1);
        for (int i = 0; i < count; i++)
            grid[i] = Math.Exp(logFrom + step * i);
        return grid;
    }
}
