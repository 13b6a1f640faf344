/*
 * Central view model that opens the SQLite library under the user's application-data folder,
 * builds the importer and repositories over one shared connection, and owns the audio engine and
 * the playback queue. Library lists come from the database into _allTracks, are filtered, searched
 * and sorted into Tracks, and playing a track copies tracks into the queue before PlayCurrentAsync
 * routes the current one to an output path. A UI timer must call Tick, which polls engine state to
 * update progress, the badge and the meter, and which starts the next queued track when playback
 * stops while _sessionActive is still set. Stop and ClearQueue clear that flag before stopping the
 * engine, so a deliberate stop is not mistaken for a track ending.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media;
using DorriLio.Interop;
using DorriLio.Library;
using DorriLio.Library.Database;
using DorriLio.Library.Import;
using DorriLio.Library.Models;

namespace DorriLio.App.ViewModels;

/// <summary>
/// Drives the whole shell: library (SQLite + importer), playback queue,
/// and pipeline engine. This is also the binding root for the screens.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Set by the constructor, so it refers to the most recently constructed instance.
    /// </summary>
    public static MainViewModel Shared { get; private set; } = null!;

    public ObservableCollection<TrackWithNames> Tracks { get; } = [];
    public ObservableCollection<OutputDevice> Devices { get; } = [];

    private readonly DispatcherQueue _dispatcher;
    private readonly PelradorEngine _engine = new();
    private readonly DatabaseManager _db;
    private readonly TrackRepository _trackRepo;
    private readonly BrowseQueries _browse;
    private readonly LibraryImporter _importer;
    private readonly PlaybackQueue _queue = new();
    private bool _sessionActive;
    private bool _playingViaDop;
    private double _lastDurationSeconds;

    /// <summary>
    /// WASAPI devices are listed first and ASIO drivers after, so each entry's Index is its
    /// position within its own backend's list, not its position in Devices.
    /// </summary>
    private void LoadDevices()
    {
        Devices.Clear();
        var wasapi = _engine.GetPlaybackDevices();
        for (var i = 0; i < wasapi.Count; i++)
            Devices.Add(new OutputDevice(wasapi[i], false, i));
        var asio = PelradorEngine.GetAsioDrivers();
        for (var i = 0; i < asio.Count; i++)
            Devices.Add(new OutputDevice("ASIO: " + asio[i], true, i));
    }

    /// <summary>Re-reads the CURRENT system output devices and refreshes the list
    /// (called after the user returns from Windows sound settings).</summary>
    public void RefreshDevices()
    {
        // Selection is remembered by display text because the engine may return devices in a
        // different order after a refresh.
        var selectedName = SelectedDeviceIndex >= 0 && SelectedDeviceIndex < Devices.Count
            ? Devices[SelectedDeviceIndex].Display : null;
        _engine.RefreshDevices();
        LoadDevices();
        var restored = Devices.ToList().FindIndex(d => d.Display == selectedName);
        // Falls back to the first device when the old one is gone, or -1 when none remain; for
        // example, a selected "Speakers" that moves from position 2 to 0 is selected again at 0.
        SelectedDeviceIndex = restored >= 0 ? restored : (Devices.Count > 0 ? 0 : -1);
    }

    [ObservableProperty] public partial int SelectedDeviceIndex { get; set; } = 0;

    /// <summary>WASAPI exclusive mode (the bit-perfect path). On by default so a
    /// DAC's advertised quality is what actually reaches it.</summary>
    [ObservableProperty] public partial bool ExclusiveMode { get; set; } = true;

    [ObservableProperty] public partial string StatusText { get; set; } = "";
    [ObservableProperty] public partial string NowTitle { get; set; } = "";
    [ObservableProperty] public partial string NowArtist { get; set; } = "";
    [ObservableProperty] public partial string NowAlbum { get; set; } = "";
    [ObservableProperty] public partial ImageSource? NowArtwork { get; set; }
    [ObservableProperty] public partial bool HasNowArtwork { get; set; }

    /// <summary>
    /// Clears the artwork when the path is empty, the file is missing, or the bitmap cannot be
    /// created, so HasNowArtwork always matches whether NowArtwork is set.
    /// </summary>
    private void SetNowArtwork(string? path)
    {
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
        {
            NowArtwork = null;
            HasNowArtwork = false;
            return;
        }
        try
        {
            NowArtwork = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(path));
            HasNowArtwork = true;
        }
        catch
        {
            NowArtwork = null;
            HasNowArtwork = false;
        }
    }

    /// <summary>Signals the shell to navigate to the current track's album page
    /// (used by the now-playing artwork and title tap).</summary>
    public event Action<long>? NavigateToAlbumRequested;

    public void OpenNowPlayingAlbum()
    {
        // Nothing is raised while no track with an album id has been played.
        if (_nowAlbumId is { } id) NavigateToAlbumRequested?.Invoke(id);
    }
    private long? _nowAlbumId;
    [ObservableProperty] public partial string NowBadge { get; set; } = "";
    [ObservableProperty] public partial string NowTime { get; set; } = "";
    [ObservableProperty] public partial double ProgressFraction { get; set; }
    [ObservableProperty] public partial bool IsPlaying { get; set; }
    [ObservableProperty] public partial bool ShuffleEnabled { get; set; }
    [ObservableProperty] public partial string PlayPauseGlyph { get; set; } = "\uE768";

    [ObservableProperty] public partial double Volume { get; set; } = 1.0;
    /// <summary>
    /// Every change of Volume is passed straight to the engine.
    /// </summary>
    partial void OnVolumeChanged(double value) => _engine.Volume = value;
    [ObservableProperty] public partial string RepeatGlyph { get; set; } = "\uE8EE";
    [ObservableProperty] public partial double RepeatOpacity { get; set; } = 0.4;

    // ── VoxBox level meter ────────────────────────────────────────
    [ObservableProperty] public partial double PeakLeft { get; set; }
    [ObservableProperty] public partial double PeakRight { get; set; }
    /// <summary>
    /// Holds MeterBarCount bars, which UpdateMeter animates on every Tick.
    /// </summary>
    public ObservableCollection<MeterBar> MeterBars { get; } = [.. Enumerable.Range(0, MeterBarCount).Select(_ => new MeterBar())];
    private const int MeterBarCount = 16;
    private int _meterTick;

    /// <summary>
    /// Builds a pseudo-spectrum from the louder channel's peak. Each bar's target is that peak
    /// scaled by a sine-based shape between 0.35 and 1, times 42. For example, bar 0 on tick 1 has
    /// phase 0.55, shape about 0.69 and, at peak 1.0, a target of about 29. The height then moves
    /// 45% of the way toward the target on each tick, so going from 0 it reaches about 13.
    /// </summary>
    private void UpdateMeter()
    {
        _meterTick++;
        var peak = Math.Max(PeakLeft, PeakRight);
        for (var i = 0; i < MeterBars.Count; i++)
        {
            // Pseudo-spectrum: per-bar phase offset + a slow traveling wave.
            var phase = i * 0.7 + _meterTick * 0.55;
            var shape = 0.35 + 0.65 * Math.Abs(Math.Sin(phase));
            var target = peak * shape * 42;
            var bar = MeterBars[i];
            bar.Height = bar.Height + (target - bar.Height) * 0.45;
        }
    }

    [RelayCommand]
    private void ToggleShuffle()
    {
        _queue.ToggleShuffle();
        ShuffleEnabled = _queue.ShuffleEnabled;
        RefreshQueueView();
    }

    [RelayCommand]
    private void CycleRepeat()
    {
        // Cycles Off to All to One and back to Off; any other value also goes to Off.
        _queue.RepeatMode = _queue.RepeatMode switch
        {
            PlaybackQueue.Repeat.Off => PlaybackQueue.Repeat.All,
            PlaybackQueue.Repeat.All => PlaybackQueue.Repeat.One,
            _ => PlaybackQueue.Repeat.Off
        };
        UpdateRepeatGlyph();
    }

    private void UpdateRepeatGlyph()
    {
        // Repeat-one gets its own glyph, and the button is dimmed to 0.4 opacity only when repeat
        // is off.
        RepeatGlyph = _queue.RepeatMode == PlaybackQueue.Repeat.One ? "\uE8ED" : "\uE8EE";
        RepeatOpacity = _queue.RepeatMode == PlaybackQueue.Repeat.Off ? 0.4 : 1.0;
    }
    /// <summary>
    /// Set by the view while the user drags the progress bar, so Tick does not overwrite
    /// ProgressFraction during the drag.
    /// </summary>
    public bool IsSeeking { get; set; }

    public MainViewModel(DispatcherQueue dispatcher)
    {
        Shared = this;
        _dispatcher = dispatcher;
        var dir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorriLio");
        System.IO.Directory.CreateDirectory(dir);
        // The database lives in a DorriLio folder under ApplicationData, which is created first;
        // extracted artwork goes to an artwork subfolder beside it.
        _db = new DatabaseManager(System.IO.Path.Combine(dir, "library.sqlite"));
        _trackRepo = new TrackRepository(_db.Connection);
        _browse = new BrowseQueries(_db.Connection);
        _importer = new LibraryImporter(
            _trackRepo, new AlbumRepository(_db.Connection), new ArtistRepository(_db.Connection),
            new FolderRepository(_db.Connection), new TagLibMetadataReader(),
            System.IO.Path.Combine(dir, "artwork"));

        // The engine must be initialized before LoadDevices queries it for playback devices.
        _engine.Initialize(useNullBackend: true);
        LoadDevices();
        UpdateRepeatGlyph();
        ReloadTracks();

        StatusText = Tracks.Count == 0
            ? "Library is empty — add a music folder to start"
            : $"{Tracks.Count} tracks";
    }

    // ── Library browsing ──────────────────────────────────────────
    private List<TrackWithNames> _allTracks = [];
    [ObservableProperty] public partial string LibrarySearchText { get; set; } = "";
    partial void OnLibrarySearchTextChanged(string value) => ApplyLibraryView();
    /// <summary>
    /// A key that does not parse as a FormatClass name applies no format filter, just like "all".
    /// </summary>
    private string _libraryFilter = "all"; // "all" or a FormatClass name
    private string _sortKey = "title";      // title | artist | album | duration
    private bool _sortDescending;

    public void SetLibraryFilter(string key) { _libraryFilter = key; ApplyLibraryView(); }
    public void SetLibrarySort(string key)
    {
        // Picking the current key again flips the direction, while a new key starts ascending. For
        // example, title ascending then title gives title descending, and then artist gives artist
        // ascending.
        _sortDescending = key == _sortKey && !_sortDescending;
        _sortKey = key;
        ApplyLibraryView();
    }

    private void ReloadTracks()
    {
        // Re-reads every track from the database and then rebuilds the visible list with the
        // current filter, search and sort.
        _allTracks = _browse.AllTracksWithNames();
        ApplyLibraryView();
    }

    private void ApplyLibraryView()
    {
        IEnumerable<TrackWithNames> view = _allTracks;
        if (_libraryFilter != "all" && Enum.TryParse<FormatClass>(_libraryFilter, out var cls))
            view = view.Where(t => FormatClassifier.ClassifyTrack(t.Track) == cls);
        // The search is a case-insensitive substring match on the title, artist name or album
        // title; blank text shows everything.
        if (!string.IsNullOrWhiteSpace(LibrarySearchText))
            view = view.Where(t =>
                t.Track.Title.Contains(LibrarySearchText, StringComparison.OrdinalIgnoreCase) ||
                t.ArtistName.Contains(LibrarySearchText, StringComparison.OrdinalIgnoreCase) ||
                t.AlbumTitle.Contains(LibrarySearchText, StringComparison.OrdinalIgnoreCase));

        // Unknown sort keys fall back to sorting by title.
        view = _sortKey switch
        {
            "artist" => view.OrderBy(t => t.ArtistName, StringComparer.OrdinalIgnoreCase),
            "album" => view.OrderBy(t => t.AlbumTitle, StringComparer.OrdinalIgnoreCase),
            "duration" => view.OrderBy(t => t.Track.DurationMs),
            _ => view.OrderBy(t => t.Track.Title, StringComparer.OrdinalIgnoreCase),
        };
        // Descending order reverses the ascending result, so ties also come out in reverse order.
        if (_sortDescending) view = view.Reverse();

        Tracks.Clear();
        foreach (var t in view) Tracks.Add(t);
    }

    public async Task ImportFolderAsync(string folderPath)
    {
        StatusText = "Scanning " + folderPath + "…";
        // The scan runs on the thread pool, and each progress report is posted to the dispatcher
        // because StatusText is bound to the UI.
        var summary = await Task.Run(() => _importer.ImportFolder(folderPath, p =>
            _dispatcher.TryEnqueue(() => StatusText = $"Scanning {p.Scanned}/{p.Total}: {p.CurrentFileName}")));
        // This runs after the await, back on the caller's context, so the reloaded list already
        // includes the imported tracks before the summary reports the count.
        ReloadTracks();
        StatusText = $"{Tracks.Count} tracks " +
                     $"(+{summary.Imported}, {summary.SkippedDuplicates} duplicates, {summary.Failed} failed)" +
                     FailureHint(summary);
    }

    private static string FailureHint(ImportSummary summary)
    {
        var first = summary.FirstFailure;
        // Only the first failure is named, by file name and reason, to keep the status line short.
        return first is null
            ? ""
            : $" — first failure: {System.IO.Path.GetFileName(first.FilePath)} ({first.Reason})";
    }

    // ── Playback ──────────────────────────────────────────────────
    public async Task PlayTracksAsync(IReadOnlyList<Track> tracks, int startAt)
    {
        if (tracks.Count == 0) return;
        // The start index is clamped into range; for example, 5 tracks with startAt 9 start at
        // index 4.
        _queue.SetTracks(tracks, Math.Clamp(startAt, 0, tracks.Count - 1));
        RefreshQueueView();
        await PlayCurrentAsync();
    }

    // ── Queue panel ───────────────────────────────────────────────
    public ObservableCollection<QueueRow> QueueView { get; } = [];
    [ObservableProperty] public partial int QueueCount { get; set; }

    /// <summary>
    /// Rebuilds every row so that the current-track flag moves with the queue position.
    /// </summary>
    private void RefreshQueueView()
    {
        QueueView.Clear();
        var current = _queue.CurrentIndex;
        for (var i = 0; i < _queue.Tracks.Count; i++)
            QueueView.Add(new QueueRow(_queue.Tracks[i], i, i == current));
        QueueCount = _queue.Tracks.Count;
    }

    // ── Queue editing ─────────────────────────────────────────────
    public async Task PlayNextAsync(IReadOnlyList<Track> tracks)
    {
        // The queue counts as empty when nothing is current. Inserted tracks then start playing
        // from queue index 0 instead of just being queued.
        var wasEmpty = _queue.CurrentTrack is null;
        _queue.InsertNext(tracks);
        RefreshQueueView();
        if (wasEmpty) { _queue.Jump(0); await PlayCurrentAsync(); }
        else StatusText = $"Playing next: {tracks.Count} track(s)";
    }

    public async Task AddToQueueAsync(IReadOnlyList<Track> tracks)
    {
        var wasEmpty = _queue.CurrentTrack is null;
        _queue.Append(tracks);
        RefreshQueueView();
        if (wasEmpty) { _queue.Jump(0); await PlayCurrentAsync(); }
        else StatusText = $"Added {tracks.Count} track(s) to the queue";
    }

    public async Task JumpToQueueIndexAsync(int index)
    {
        if (_queue.Jump(index) is not null)
        {
            RefreshQueueView();
            await PlayCurrentAsync();
        }
    }

    [RelayCommand]
    private void ClearQueue()
    {
        // Clearing the flag before stopping keeps Tick from treating the stop as a track end and
        // autoplaying.
        _sessionActive = false;
        _engine.Stop();
        _queue.Clear();
        RefreshQueueView();
    }

    // Sub-view accessors for pages built over the shared DB connection.
    public BrowseQueries Browse => _browse;
    /// <summary>
    /// These properties build a new repository over the shared connection on every access, while
    /// Browse and TrackRepo return the single instances.
    /// </summary>
    public AlbumRepository AlbumRepo => new(_db.Connection);
    public ArtistRepository ArtistRepo => new(_db.Connection);
    public GenreFavoriteRepository GenreFavoriteRepo => new(_db.Connection);
    public TrackRepository TrackRepo => _trackRepo;
    public PlaylistRepository PlaylistRepo => new(_db.Connection);
    public SettingsRepository SettingsRepo => new(_db.Connection);
    public PlaybackHistoryRepository HistoryRepo => new(_db.Connection);

    public void ToggleTrackFavorite(TrackWithNames item)
    {
        // Tracks without a database id cannot be updated and are ignored; reloading afterwards
        // makes the new favorite state visible in Tracks.
        if (item.Track.Id is not { } id) return;
        _trackRepo.SetFavorite(id, !item.Track.IsFavorite);
        ReloadTracks();
    }

    public void SetTrackFavorite(long id, bool favorite)
    {
        _trackRepo.SetFavorite(id, favorite);
        ReloadTracks();
    }

    public TrackMetadata ReadTags(string filePath) => new TagLibMetadataReader().Read(filePath);

    public async Task SaveTagEditsAsync(string filePath, TagEdits edits)
    {
        try
        {
            // Writing the tags and refreshing the database row both run off the UI thread. A
            // failure in either is shown in StatusText, and the library is reloaded only when both
            // succeed.
            await Task.Run(() =>
            {
                new TagLibTagWriter().Write(filePath, edits);
                _importer.RefreshTrack(filePath);
            });
            ReloadTracks();
        }
        catch (Exception ex) { StatusText = "Tag save failed: " + ex.Message; }
    }

    // ── EQ ────────────────────────────────────────────────────────
    public bool EqUserEnabled { get; private set; }
    public EqPresetRepository EqPresetRepo => new(_db.Connection);

    public void SetEqUserEnabled(bool enabled) => EqUserEnabled = enabled;

    /// <summary>AutoEq ParametricEq.txt: preamp + up to 10 PK biquads → engine bands.</summary>
    public void ApplyParametricProfile(AutoEq.ParametricProfile profile)
    {
        // Only the first 10 bands are used. Frequency, gain, Q and shape are copied as they are,
        // and the preamp is passed separately.
        var bands = profile.Bands.Take(10).Select(b => new PelradorEqBand
        {
            Frequency = b.Frequency, GainDb = b.GainDb, Q = b.Q, Shape = b.Shape,
        }).ToArray();
        _engine.SetEqProfile(bands, profile.PreampDb);
    }

    /// <summary>Applies a 10-band ISO preset or a user profile.</summary>
    public void ApplyEqProfile(double[] gainsDb, double preampDb)
    {
        // Always 10 bands. Missing gains are 0 dB and extra gains are ignored. The Q of 1.41 and
        // the peaking shape apply to every band.
        var bands = new PelradorEqBand[EqFrequencies.Length];
        // Band count follows EqFrequencies, so changing that array changes the size of the preset.
        for (var i = 0; i < bands.Length; i++)
            bands[i] = new PelradorEqBand
            {
                Frequency = EqFrequencies[i],
                GainDb = i < gainsDb.Length ? gainsDb[i] : 0,
                Q = 1.41,
                Shape = PelradorEqBand.ShapePeak,
            };
        _engine.SetEqProfile(bands, preampDb);
    }

    // ── Rescan ────────────────────────────────────────────────────
    public async Task RescanAsync()
    {
        StatusText = "Rescanning…";
        // All rescan work runs on the thread pool and returns a tuple of counts plus the first
        // failure found, which the status line reports afterwards.
        var result = await Task.Run(() =>
        {
            var imported = 0;
            ImportFailure? firstFailure = null;
            foreach (var folder in new FolderRepository(_db.Connection).All())
            {
                // Folders that no longer exist on disk are skipped, and their tracks are then
                // removed by the missing-file pass below.
                if (!System.IO.Directory.Exists(folder)) continue;
                var s = _importer.ImportFolder(folder, p =>
                    _dispatcher.TryEnqueue(() =>
                        StatusText = $"Rescanning {p.Scanned}/{p.Total}: {p.CurrentFileName}"));
                imported += s.Imported;
                // Keeps the failure from the first folder that reported one.
                firstFailure ??= s.FirstFailure;
            }
            // Drop tracks whose files vanished.
            var removed = 0;
            // Any track whose file no longer exists is deleted from the database, even if its
            // folder was skipped above.
            foreach (var t in _trackRepo.FetchAll())
                if (t.Id is { } id && !System.IO.File.Exists(t.FilePath)) { _trackRepo.Delete(id); removed++; }
            var backfilled = _importer.BackfillArtwork();
            return (imported, removed, backfilled, firstFailure);
        });
        ReloadTracks();
        StatusText = $"Rescan done: +{result.imported} songs, −{result.removed} missing, {result.backfilled} artworks" +
                     (result.firstFailure is null ? "" : $" — some files were skipped: {System.IO.Path.GetFileName(result.firstFailure.FilePath)} ({result.firstFailure.Reason})");
    }

    [RelayCommand]
    private async Task PlayTrackAsync(TrackWithNames? item)
    {
        if (item is null) return;
        var index = Tracks.IndexOf(item);
        if (index < 0) return;
        // The queue becomes the currently visible, filtered and sorted list, starting at the
        // tapped row; a row that is not in Tracks starts nothing.
        _queue.SetTracks([.. Tracks.Select(t => t.Track)], index);
        RefreshQueueView();
        await PlayCurrentAsync();
    }

    [RelayCommand]
    private async Task NextAsync()
    {
        // Playback starts only when the queue actually moves to another track.
        if (_queue.Next() is not null) await PlayCurrentAsync();
    }

    [RelayCommand]
    private async Task PreviousAsync()
    {
        if (_queue.Previous() is not null) await PlayCurrentAsync();
    }

    [RelayCommand]
    private void Stop()
    {
        _sessionActive = false;
        // Clearing _sessionActive first stops Tick from autoplaying the next track after this
        // stop.
        _engine.Stop(); // keep the queue so a later play/next resumes sensibly
    }

    [RelayCommand]
    private void TogglePause()
    {
        // Pause is ignored until a track has started successfully. The current paused state is
        // read from the engine and inverted.
        if (!_sessionActive) return;
        try
        {
            var isPaused = _engine.GetState().IsPaused == 1;
            _engine.Pause(!isPaused);
        }
        catch (Exception ex) { StatusText = "Pause failed: " + ex.Message; }
    }

    public void SeekToFraction(double fraction)
    {
        // Needs the duration cached by Tick. For example, fraction 0.25 of 200 s seeks to 50 s,
        // and 1.3 clamps to the end at 200 s.
        if (!_sessionActive || _lastDurationSeconds <= 0) return;
        try { _engine.Seek(Math.Clamp(fraction, 0, 1) * _lastDurationSeconds); }
        catch (Exception ex) { StatusText = "Seek failed: " + ex.Message; }
    }

    private async Task PlayCurrentAsync()
    {
        // Does nothing when the queue has no current track.
        if (_queue.CurrentTrack is not { } track) return;

        // Resolve output device name + kind from the picker selection.
        var device = SelectedDeviceIndex >= 0 && SelectedDeviceIndex < Devices.Count
            ? Devices[SelectedDeviceIndex]
            : new OutputDevice("Default", false, -1);

        // Bit-perfect paths (DSF via ASIO or WASAPI exclusive, and MQA) disable the EQ.
        var asio = device.IsAsio;
        var exclusive = ExclusiveMode;
        var isDsd = track.FilePath.EndsWith(".dsf", StringComparison.OrdinalIgnoreCase);
        // DSF is bit-perfect only via ASIO or WASAPI exclusive.
        var bitPerfect = (isDsd && (asio || exclusive)) || track.IsMQA;
        _engine.SetEqEnabled(EqUserEnabled && !bitPerfect);
        try
        {
            // Reset before every attempt so that the badge shows DoP only for a successful DoP
            // start.
            _playingViaDop = false;
            // ASIO takes priority for every format; DoP packing is used only for DSF files on a
            // non-ASIO device in exclusive mode.
            if (asio)
            {
                _engine.PlayAsio(track.FilePath, device.Index);
            }
            else if (isDsd && exclusive)
            {
                // DoP: pack on a background thread, then play the packed stream exclusively.
                StatusText = "Packing DoP…";
                // PackDop runs off the UI thread and its packed result is what gets played.
                var dop = await Task.Run(() => PelradorEngine.PackDop(track.FilePath));
                StatusText = $"{Tracks.Count} tracks";
                _engine.Play(dop, device.Index, wantExclusive: true);
                _playingViaDop = true;
            }
            else
            {
                _engine.Play(track.FilePath, device.Index, exclusive);
            }
            // The session is marked active only after the engine call returns without throwing.
            _sessionActive = true;
            NowTitle = track.Title;
            // Artist, album and artwork come from the loaded library list, so they stay blank for
            // a track that is not in it.
            var entry = _allTracks.FirstOrDefault(t => t.Track.Id == track.Id);
            NowArtist = entry?.ArtistName ?? "";
            NowAlbum = entry?.AlbumTitle ?? "";
            _nowAlbumId = track.AlbumId;
            SetNowArtwork(entry?.ArtworkPath);
            RefreshQueueView();
            // Only tracks with a database id are recorded in the play history.
            if (track.Id is { } tid) HistoryRepo.Record(tid);
        }
        catch (Exception ex)
        {
            // A failed start leaves no active session, so Tick will not try to autoplay from it.
            _sessionActive = false;
            StatusText = "Playback failed: " + ex.Message;
        }
    }

    // ── UI timer tick (~30 Hz) ────────────────────────────────────
    public void Tick()
    {
        // Meant to be polled from a UI timer; every call reads a fresh engine state and advances
        // the meter one step.
        var state = _engine.GetState();
        IsPlaying = state.IsPlaying == 1;
        // One glyph means playing and not paused; the other covers paused and stopped.
        PlayPauseGlyph = IsPlaying && state.IsPaused == 0 ? "\uE769" : "\uE768";
        PeakLeft = state.PeakLeft;
        PeakRight = state.PeakRight;
        UpdateMeter();

        if (IsPlaying)
        {
            // The duration is cached only while playing, so SeekToFraction keeps using the last
            // known value.
            _lastDurationSeconds = state.DurationSeconds;
            NowBadge = BuildBadge(state);
            NowTime = FormatSeconds(state.PositionSeconds) + " / " + FormatSeconds(state.DurationSeconds);
            // A progress value with zero or unknown duration is shown as 0 instead of dividing by
            // zero.
            if (!IsSeeking)
                ProgressFraction = state.DurationSeconds > 0
                    ? Math.Clamp(state.PositionSeconds / state.DurationSeconds, 0, 1) : 0;
        }
        else if (_sessionActive)
        {
            // An engine that is not playing while a session is active means the track ended.
            // Clearing the flag first means later ticks do not advance the queue again while the
            // next track starts.
            _sessionActive = false; // track ended → autoplay the next queued track
            if (_queue.HasNext && _queue.Next() is not null)
            {
                // Started without awaiting because Tick is synchronous; failures are reported
                // inside PlayCurrentAsync.
                _ = PlayCurrentAsync();
            }
            else
            {
                ProgressFraction = 0;
                NowTime = "";
            }
        }
    }

    /// <summary>
    /// Builds a summary joined with " · ", for example "FLAC · 96 kHz · WASAPI exclusive ·
    /// BIT-PERFECT".
    /// </summary>
    private string BuildBadge(PelradorState state)
    {
        var parts = new List<string>();
        if (_queue.CurrentTrack?.FileFormat is { Length: > 0 } format)
            parts.Add(format.ToUpperInvariant());
        // Native DSD rate is shown as a multiple of 44100, so 2822400 Hz gives "DSD64 native". DoP
        // carries 16 DSD bits per frame, so 176400 Hz gives "DoP DSD64".
        if (state.IsNativeDsd == 1)
            parts.Add($"DSD{state.SampleRate / 44100} native");
        else if (_playingViaDop && state.SampleRate > 0)
            parts.Add($"DoP DSD{state.SampleRate * 16 / 44100}");
        else if (state.SampleRate > 0)
            parts.Add($"{state.SampleRate / 1000.0:0.#} kHz");
        // A Backend value of 1 is shown as ASIO; otherwise the exclusive flag chooses between the
        // WASAPI labels.
        parts.Add(state.Backend == 1 ? "ASIO" : state.IsExclusive == 1 ? "WASAPI exclusive" : "WASAPI shared");
        // A mismatch is shown only when the output is not bit-perfect; for example, a 44100 Hz
        // source on a 48000 Hz device adds "resampled → 48 kHz".
        if (state.IsBitPerfect == 1) parts.Add("BIT-PERFECT");
        else if (state.DeviceSampleRate > 0 && state.DeviceSampleRate != state.SampleRate)
            parts.Add($"resampled → {state.DeviceSampleRate / 1000.0:0.#} kHz");
        return string.Join(" · ", parts);
    }

    private static string FormatSeconds(double seconds)
    {
        // NaN, infinite and negative values show as 0:00. Hours appear only when needed, so 65 s
        // gives "1:05" and 3725 s gives "1:02:05".
        var t = TimeSpan.FromSeconds(double.IsFinite(seconds) ? Math.Max(seconds, 0) : 0);
        return t.Hours > 0 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");
    }

    /// <summary>10-band EQ center frequencies: 31.5 Hz – 16 kHz.</summary>
    public static readonly double[] EqFrequencies = [31.5, 63, 125, 250, 500, 1000, 2000, 4000, 8000, 16000];

    /// <summary>
    /// The engine is disposed before the database; nothing else in this class should be used after
    /// this call.
    /// </summary>
    public void Shutdown()
    {
        _engine.Dispose();
        _db.Dispose();
    }

    /// <summary>Output device entry for the Settings picker (WASAPI or ASIO).</summary>
    public sealed record OutputDevice(string Display, bool IsAsio, int Index)
    {
        /// <summary>
        /// The device picker shows Display. Index is the position within its own WASAPI or ASIO
        /// list and is passed to the engine.
        /// </summary>
        public override string ToString() => Display;
    }
}
