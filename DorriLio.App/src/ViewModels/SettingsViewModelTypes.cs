using CommunityToolkit.Mvvm.ComponentModel;

namespace DorriLio.App.ViewModels;

// One EQ band row: its centre frequency and gain, 0 dB when flat.
public sealed partial class EqBand(double frequency) : ObservableObject
{
    public double Frequency { get; } = frequency;
    /// <summary>
    /// 1500 gives "1.5k" and 62.5 gives "62.5"; the label is fixed by the constructor argument.
    /// </summary>
    public string Label => frequency >= 1000 ? $"{frequency / 1000:0.#}k" : $"{frequency:0.#}";
    [ObservableProperty] private double _gain;
}

// A saved preset for the combo box, with its band gains.
public sealed class PresetItem(long id, string name, double[] gains)
{
    public long Id { get; } = id;
    public string Name { get; } = name;
    /// <summary>
    /// The array is handed out as stored, so editing its elements changes the preset.
    /// </summary>
    public double[] Gains { get; } = gains;
    /// <summary>
    /// The combo box shows this text for each item.
    /// </summary>
    public override string ToString() => Name;
}
