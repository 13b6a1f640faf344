using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorriLio.Library.Import;

namespace DorriLio.App.ViewModels;

// Settings page view model: the 10-band EQ, its preamp and the saved presets. Output devices and
// exclusive mode are bound on MainViewModel directly.
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly MainViewModel _main = MainViewModel.Shared;
    // Set while a preset fills the bands, so the profile is applied once and not per band.
    private bool _loadingPreset;

    public ObservableCollection<EqBand> Bands { get; } = [.. MainViewModel.EqFrequencies.Select(f => new EqBand(f))];
    public ObservableCollection<PresetItem> Presets { get; } = [];

    [ObservableProperty] private double _preamp;
    [ObservableProperty] private PresetItem? _selectedPreset;

    public SettingsViewModel()
    {
        foreach (var band in Bands)
            band.PropertyChanged += (_, _) => { if (!_loadingPreset) Apply(); };
        ReloadPresets();
    }

    /// <summary>Takes effect from the next track, when playback opens its stream.</summary>
    public bool EqEnabled
    {
        get => _main.EqUserEnabled;
        set => _main.SetEqUserEnabled(value);
    }

    partial void OnPreampChanged(double value) => Apply();

    private double[] Gains() => [.. Bands.Select(b => b.Gain)];

    private void Apply() => _main.ApplyEqProfile(Gains(), Preamp);

    private void ReloadPresets()
    {
        Presets.Clear();
        foreach (var (id, name, gains) in _main.EqPresetRepo.All())
            Presets.Add(new PresetItem(id, name, gains));
    }

    partial void OnSelectedPresetChanged(PresetItem? value)
    {
        if (value is null) return;
        _loadingPreset = true;
        for (var i = 0; i < Bands.Count; i++)
            Bands[i].Gain = i < value.Gains.Length ? value.Gains[i] : 0;
        _loadingPreset = false;
        Apply();
    }

    /// <summary>Saves the current gains; a preset of the same name is overwritten.</summary>
    public void SavePreset(string name)
    {
        _main.EqPresetRepo.Save(name, Gains());
        ReloadPresets();
        SelectedPreset = Presets.FirstOrDefault(p => p.Name == name);
    }

    [RelayCommand]
    private void DeletePreset()
    {
        if (SelectedPreset is not { } preset) return;
        _main.EqPresetRepo.Delete(preset.Id);
        SelectedPreset = null;
        ReloadPresets();
    }

    /// <summary>Applies an AutoEq ParametricEQ.txt; a file that cannot be used says why in the status.</summary>
    public void ImportParametricEq(string path)
    {
        try
        {
            _main.ApplyParametricProfile(AutoEq.ParseParametricEq(File.ReadAllText(path)));
            _main.StatusText = "AutoEq profile applied: " + Path.GetFileName(path);
        }
        catch (Exception ex)
        {
            _main.StatusText = "AutoEq import failed: " + ex.Message;
        }
    }
}
