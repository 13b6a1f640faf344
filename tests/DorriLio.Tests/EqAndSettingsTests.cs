/*
 * Checks the pieces behind equalisation and stored preferences: AutoEq text parsing and curve
 * fitting, EqResponse's computed magnitude and log-spaced grid, and the preset and settings
 * repositories on a TestLibrary's database. Parsing and response tests use literal text and
 * numbers only; each repository test gets a fresh temporary database.
 */
using DorriLio.Library.Database;
using DorriLio.Library.Import;

namespace DorriLio.Tests;

public class EqAndSettingsTests
{
    [Fact]
    public void ParametricEqReadsPreampAndFiltersAndSkipsOffLines()
    {
        var profile = AutoEq.ParseParametricEq("""
            Preamp: -6.2 dB
            Filter 1: ON LSC Fc 105 Hz Gain 5.5 dB Q 0.70
            Filter 2: ON PK Fc 2000 Hz Gain -3.1 dB Q 1.41
            Filter 3: OFF PK Fc 5000 Hz Gain 2.0 dB Q 1.00
            Filter 4: ON HSC Fc 10000 Hz Gain 2.5 dB Q 0.70
            """);

        Assert.Equal(-6.2, profile.PreampDb);
        // LSC, PK and HSC map to low shelf, peak and high shelf; the OFF filter is left out and
        // the bands are compared in file order.
        Assert.Equal(
            [new(105, 5.5, 0.7, AutoEq.ShapeLowShelf), new(2000, -3.1, 1.41, AutoEq.ShapePeak), new AutoEq.ParametricBand(10000, 2.5, 0.7, AutoEq.ShapeHighShelf)],
            profile.Bands);
        // With no Preamp line the preamp is 0.
        Assert.Equal(0, AutoEq.ParseParametricEq("Filter 1: ON PK Fc 100 Hz Gain 1 dB Q 1").PreampDb);
    }

    [Fact]
    public void FittedProfileBringsTheMeasuredCurveToTheTarget()
    {
        // The header row and the row that is not numbers are skipped, leaving four points; the
        // target has no header and CRLF line ends.
        var own = AutoEq.ParseFrequencyResponse("frequency,raw\n20,0\n1000,0\n2000,-4\n20000,-4\nnot,a,row\n");
        var target = AutoEq.ParseFrequencyResponse("20,0\r\n20000,0\r\n");

        // The own curve is flat to 1 kHz and 4 dB down from 2 kHz while the target is flat at 0,
        // so the fit raises the top end by 4 dB.
        var profile = AutoEq.FitSimulationProfile(own, target);

        Assert.Equal(4, own.Count);
        // Ten bands run from no gain at the lowest to +4 dB at the highest, none outside 0 to 4,
        // and the −4 dB preamp offsets the largest boost.
        Assert.Equal(10, profile.Bands.Count);
        Assert.Equal(0, profile.Bands[0].GainDb);
        Assert.Equal(4, profile.Bands[^1].GainDb);
        Assert.All(profile.Bands, b => Assert.InRange(b.GainDb, 0, 4));
        Assert.Equal(-4, profile.PreampDb);
    }

    [Fact]
    public void EqResponsePeaksAtTheBandCentreAndAddsThePreamp()
    {
        // A 6 dB peak at 1 kHz, a 0 dB band, and a band at 30 kHz, above the 24 kHz Nyquist limit
        // of a 48 kHz rate.
        EqResponse.Band[] bands = [new(1000, 6, 1.41), new(100, 0, 1), new(30000, 6, 1)];

        // 6 dB at the peak's centre plus the −3 dB preamp gives exactly 3, so the other two bands
        // must add nothing at 1 kHz.
        Assert.Equal(3, EqResponse.MagnitudeDb(bands, -3, 48000, 1000), 6);
        Assert.InRange(EqResponse.MagnitudeDb(bands, 0, 48000, 20), -0.01, 0.01);
        // Four points evenly spaced on a log scale from 20 Hz to 20 kHz: each step multiplies by
        // 10.
        var grid = EqResponse.LogFrequencies(20, 20000, 4);
        Assert.Equal([20, 200, 2000, 20000], grid.Select(f => Math.Round(f, 6)));
    }

    [Fact]
    public void PresetsSaveOverwriteByNameAndDelete()
    {
        using var lib = new TestLibrary();
        var presets = new EqPresetRepository(lib.Db.Connection);
        presets.Save("Warm", [1, 2, 3]);
        presets.Save("Air", [0, 0, 4]);
        // Saving "Warm" again replaces its gains instead of adding a second preset.
        presets.Save("Warm", [5, 5]);

        Assert.Equal([("Air", new double[] { 0, 0, 4 }), ("Warm", [5, 5])], presets.All().Select(p => (p.Name, p.Gains)));
        // The first listed preset is Air, so deleting it leaves only Warm.
        presets.Delete(presets.All()[0].Id);
        Assert.Equal(["Warm"], presets.All().Select(p => p.Name));
    }

    [Fact]
    public void SettingsStoreKeepsTheLastValuePerKey()
    {
        using var lib = new TestLibrary();
        var settings = new SettingsRepository(lib.Db.Connection);
        // An unknown key reads as null; a second Set replaces the first value.
        Assert.Null(settings.Get("output"));
        settings.Set("output", "Speakers");
        settings.Set("output", "Headphones");
        Assert.Equal("Headphones", settings.Get("output"));
    }
}
