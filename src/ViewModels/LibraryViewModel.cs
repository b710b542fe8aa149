/*
 * Drives the library tab. LoadAsync reads the catalog once, wraps each game in an item view model,
 * and sorts the visible items into installed, available and locked groups, then selects the first
 * item. After sign-in, an access fetch supplies the allowed ids. These decide which games that
 * require access are shown and which become locked items with unlock commands. Later catalog
 * re-reads swap texts in place, and releases too for live results only; a release waits while that
 * game's detail is busy. Details, unlocks and held releases are keyed by item and are dropped
 * whenever ShowGames rebuilds the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GaltaNix.Client.Models;
using GaltaNix.Client.Resources;
using GaltaNix.Client.Services;

namespace GaltaNix.Client.ViewModels;

/// <summary>
/// Owns the "library" tab: fetches the games and arranges them in an installed group and an available
/// group. Selecting an item shows that game's detail, created lazily on first use.
/// </summary>
public partial class LibraryViewModel : ObservableObject
{
    private readonly IGameCatalog _catalog;
    private readonly GameActionServices _services;
    private readonly ILauncherLog _log;
    /// <summary>
    /// These services are optional. Without access, RefreshAccessAsync returns at once. Without
    /// both invites and accessRequests, no locked items or unlock view models are ever made.
    /// </summary>
    private readonly IGameAccess? _access;
    private readonly IInviteClient? _invites;
    private readonly IAccessRequestClient? _accessRequests;
    /// <summary>
    /// _allItems holds every catalog game and _items only the visible ones. _lockedItems holds
    /// hidden items offered for unlocking; FindLocked builds it from exactly what IsVisible
    /// rejects, so it never overlaps _items.
    /// </summary>
    private IReadOnlyList<GameItemViewModel> _allItems = [];
    private IReadOnlyList<GameItemViewModel> _items = [];
    private IReadOnlyList<GameItemViewModel> _lockedItems = [];
    /// <summary>
    /// One unlock per item, made on first need by UnlockFor. It survives ApplyVisibility and
    /// sign-out (there it is only reset), and only ShowGames clears it.
    /// </summary>
    private readonly Dictionary<GameItemViewModel, GameUnlockViewModel> _unlocks = [];
    /// <summary>
    /// The current or last catalog load; FetchAgainAsync awaits it while it runs, so a re-read
    /// never overlaps it.
    /// </summary>
    private Task? _loading;
    /// <summary>
    /// Starts true so IsLoading is true before the first load begins; UpdateLoading combines it
    /// with _accessLoading.
    /// </summary>
    private bool _catalogLoading = true;
    /// <summary>
    /// Token source of the newest access fetch; a fetch whose source was cancelled returns without
    /// applying anything.
    /// </summary>
    private CancellationTokenSource? _accessFetch;
    /// <summary>
    /// Null while anonymous or before any access result. Then IsVisible only shows games that need
    /// no access, are installed or have a busy detail, and FindLocked returns nothing.
    /// </summary>
    private IReadOnlySet<string>? _allowedIds;
    private bool _signedIn;
    private bool _accessLoading;
    [ObservableProperty]
    private string? _shortCode;
    /// <summary>
    /// Releases read while a game's detail was busy. ApplyHeldRelease applies them once IsBusy
    /// changes and the detail is idle; a newer re-read overwrites the held entry.
    /// </summary>
    private readonly Dictionary<GameItemViewModel, Game> _heldReleases = [];
    /// <summary>
    /// Last applied catalog result, used to rebuild the offline text in a new language; null after
    /// a failed load.
    /// </summary>
    private GameCatalogResult? _lastResult;
    /// <summary>
    /// Each slot holds the token source of the newest re-read of its kind, and Renew cancels the
    /// one before it.
    /// </summary>
    private CancellationTokenSource? _contentReload;
    private CancellationTokenSource? _releaseRefresh;
    /// <summary>
    /// Set when ReloadContentAsync cancels a pending release refresh. It stays set through fallback
    /// results until some ApplyReleases call clears it.
    /// </summary>
    private bool _takesOverReleases;
    /// <summary>
    /// One detail per item, built on first selection and dropped by ShowGames.
    /// </summary>
    private readonly Dictionary<GameItemViewModel, GameDetailViewModel> _details = [];

    public LibraryViewModel(IGameCatalog catalog,
        GameActionServices services,
        ILauncherLog log,
        IGameAccess? access = null,
        IInviteClient? invites = null,
        IAccessRequestClient? accessRequests = null)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(log);

        _catalog = catalog;
        _services = services;
        // Play time and launcher status changes only reach details already built, through
        // RefreshPlayTimes and OnLauncherStatusChanged.
        services.PlayTime.TotalsChanged += (_, _) => RefreshPlayTimes();
        _log = log;
        _access = access;
        _invites = invites;
        _accessRequests = accessRequests;
        services.LauncherStatus.Changed += (_, _) => OnLauncherStatusChanged();
    }

    [ObservableProperty]
    private IReadOnlyList<GameGroupViewModel> _groups = [];

    [ObservableProperty]
    private GameItemViewModel? _selectedGame;

    [ObservableProperty]
    private GameDetailViewModel? _detail;

    /// <summary>
    /// Each change re-raises IsEmpty and re-evaluates the Retry and Reload commands.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    [NotifyCanExecuteChangedFor(nameof(RetryCommand), nameof(ReloadCommand))]
    private bool _isLoading = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    [NotifyCanExecuteChangedFor(nameof(RetryCommand))]
    private bool _hasLoadError;

    /// <summary>
    /// An empty string means online. Any text makes IsOffline true, which enables Retry while
    /// nothing loads.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOffline))]
    [NotifyCanExecuteChangedFor(nameof(RetryCommand))]
    private string _offlineText = string.Empty;

    /// <summary>Both lists are empty: no catalog games and no requestable ones.</summary>
    public bool IsEmpty => !IsLoading && !HasLoadError && _items.Count == 0 && _lockedItems.Count == 0;

    public bool IsOffline => OfflineText.Length > 0;

    public static string InstalledGroupTitle => Strings.LibraryInstalledGroup;
    public static string AvailableGroupTitle => Strings.LibraryAvailableGroup;
    public static string LockedGroupTitle => Strings.LibraryLockedGroup;
    public static string BundledOfflineText => Strings.LibraryOfflineBundled;

    /// <summary>
    /// Shows the game list once the signed-in games have been applied, so they can't jump in afterwards;
    /// anonymous, the still-empty list appears right away as before.
    /// </summary>
    public bool ShowsGames => !_accessLoading;

    /// <summary>Loads the games once; further calls return the running or finished load.</summary>
    public Task LoadAsync()
    {
        // Only an unfinished load is shared. Once it has completed, the next call starts a new
        // LoadCoreAsync, which is how Retry and Reload reload.
        if (_loading is { IsCompleted: false })
        {
            return _loading;
        }

        _loading = LoadCoreAsync();
        return _loading;
    }

    /// <summary>
    /// Retry is enabled after an error or an offline result and Reload whenever nothing loads; both
    /// end in ReloadCoreAsync.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRetry))]
    private Task RetryAsync() => ReloadCoreAsync();

    [RelayCommand(CanExecute = nameof(CanReload))]
    private Task ReloadAsync() => ReloadCoreAsync();

    private bool CanReload() => !IsLoading;

    private async Task ReloadCoreAsync()
    {
        await LoadAsync();

        // After the list is rebuilt, access is fetched again so visibility and lock state come
        // from a current reading.
        if (_signedIn)
        {
            await RefreshAccessAsync();
        }
    }

    private bool CanRetry() => (HasLoadError || IsOffline) && !IsLoading;

    private async Task LoadCoreAsync()
    {
        // The previous error, result and banner are cleared before fetching, so a retry shows none
        // of them while it waits.
        _catalogLoading = true;
        UpdateLoading();
        HasLoadError = false;
        _lastResult = null;
        OfflineText = string.Empty;

        try
        {
            var result = await _catalog.GetGamesAsync(CancellationToken.None);
            // Null entries are dropped before installations are restored and items are built. Each
            // item gets Select as its click action and IsSuperseded as its check.
            var games = result.Games.Where(g => g is not null).ToList();
            _services.Installations.Restore(games);
            _allItems = games
                .Select(g => new GameItemViewModel(g, Select, IsSuperseded))
                .ToList();

            // Visibility uses the allowed ids already held, so a signed-in reload keeps hiding
            // disallowed games until RefreshAccessAsync updates them.
            ShowGames([.. _allItems.Where(IsVisible)]);
            // The result is stored only once the items are shown. After an exception it stays null
            // and OfflineText stays empty.
            _lastResult = result;
            OfflineText = FormatOfflineText(result);
        }
        catch (GameCatalogUnavailableException)
        {
            // A known outage and any other failure end alike: an empty list with HasLoadError set.
            ShowLoadError();
        }
        catch (Exception ex)
        {
            // Deliberately not OperationCanceledException-filtered: the HTTP client's own timeout
            // flows through here as well.
            _log.Warning($"Loading the game list failed unexpectedly: {ex.GetType().FullName}: {ex.Message}");
            ShowLoadError();
        }
        finally
        {
            // Runs on success and on failure, so IsLoading falls unless an access fetch is still
            // running.
            _catalogLoading = false;
            UpdateLoading();
        }
    }

    /// <summary>Re-reads the item texts in the new language.</summary>
    public void RefreshTexts()
    {
        // Items and details are refreshed before Groups is rebuilt, so the new groups carry the
        // current titles and texts.
        foreach (var item in _allItems)
        {
            item.RefreshTexts();
        }

        foreach (var detail in _details.Values)
        {
            detail.RefreshTexts();
        }

        Groups = BuildGroups();
        // With no stored result, as after a failed load, the banner stays as it is, which is
        // empty.
        if (_lastResult is not null)
        {
            OfflineText = FormatOfflineText(_lastResult);
        }
    }

    /// <summary>
    /// Re-reads the catalog <i>after</i> an update package was applied, so a texts-only change can
    /// replace its strings in place instead of waiting for the next launcher start. Releases are only
    /// taken over when this reload cancelled a pending release refresh and the result is live. A failed
    /// refresh keeps the previous texts and release - one lost attempt never blanks the list.
    /// </summary>
    public async Task ReloadContentAsync()
    {
        // A release refresh predates this package: this reload takes over its job.
        if (_releaseRefresh is not null)
        {
            // The cancelled refresh gets null from FetchAgainAsync, and its finally sees that the
            // slot no longer holds its source.
            _releaseRefresh.Cancel();
            _releaseRefresh = null;
            _takesOverReleases = true;
        }

        var result = await FetchAgainAsync(Renew(ref _contentReload), "Reloading the game texts failed, the previous ones stay");

        // Releases go first, and ApplyReleases also replaces texts. ApplyTexts then refreshes
        // every item, detail and group in the current language.
        if (result is not null && _takesOverReleases && IsLive(result))
        {
            ApplyReleases(result);
        }
        // A bundled or cached result still updates texts. Only releases require a live read, and
        // the takeover flag then stays set for a later reload.
        if (result is not null)
        {
            ApplyTexts(result);
        }
    }

    /// <summary>
    /// Re-reads the catalog once the games list is known: picks up a release the server set after the
    /// launcher started. Same failure contract as <see cref="ReloadContentAsync"/> - the list on screen stays.
    /// </summary>
    public async Task RefreshReleasesAsync()
    {
        var refresh = Renew(ref _releaseRefresh);
        try
        {
            var result = await FetchAgainAsync(refresh, "Refreshing the game releases failed, the previous ones stay");
            // A fallback result is dropped entirely here, unlike in ReloadContentAsync, which
            // still takes its texts.
            if (result is null || !IsLive(result))
            {
                return;
            }
            ApplyReleases(result);
        }
        finally
        {
            // Only clean up what is still ours: ReloadContentAsync may have taken the slot.
            if (ReferenceEquals(_releaseRefresh, refresh))
            {
                _releaseRefresh = null;
            }
        }
    }

    /// <summary>
    /// Cancels the slot's previous request and stores a new one. The caller keeps the returned
    /// source to check later whether it was superseded.
    /// </summary>
    private static CancellationTokenSource Renew(ref CancellationTokenSource? current)
    {
        current?.Cancel();
        current = new CancellationTokenSource();
        return current;
    }

    private async Task<GameCatalogResult?> FetchAgainAsync(CancellationTokenSource request, string failure)
    {
        // Never compete with the startup load: two requests on one catalog could finish in either order
        // and lose the content that landed last.
        if (_loading is { IsCompleted: false })
        {
            await _loading;
        }

        // A re-read ends with null when it was superseded while waiting, or when there are no
        // items, as after a failed load. In the latter case nothing exists to update in place.
        if (request.IsCancellationRequested || _allItems.Count == 0)
        {
            return null;
        }

        try
        {
            var result = await _catalog.GetGamesAsync(request.Token);
            // A result that arrives after cancellation is discarded even though the call
            // completed.
            return request.IsCancellationRequested ? null : result;
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception ex)
        {
            _log.Warning($"{failure}: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// True when the result is a live read rather than the bundled or cached fallback.
    /// </summary>
    private static bool IsLive(GameCatalogResult result) =>
        !result.HasBundledGames && !result.OldestCachedAt.HasValue;

    /// <summary>
    /// Hands a re-read catalog's releases to the games on offer, re-deriving each item's status and
    /// action: the server sets them at any time, so a launcher left on the old line must offer the new
    /// one - or withdraw a version that is gone.
    /// Held while that game installs or verifies: the copy it works on must stay the catalog version.
    /// </summary>
    private void ApplyReleases(GameCatalogResult result)
    {
        // Cleared first, so this application settles a release job taken over from a cancelled
        // refresh.
        _takesOverReleases = false;

        // Duplicate records are tolerated (the first entry wins).
        var byId = result.Games.Where(g => g is not null).GroupBy(g => g.Id).ToDictionary(g => g.Key, g => g.First());
        foreach (var item in _allItems)
        {
            if (!byId.TryGetValue(item.Game.Id, out var fresh))
            {
                continue;
            }

            // The items the user sees take the live texts. Release parameters stay untouched until
            // no action is using them.
            item.Game.ReplaceTexts(fresh);
            _details.TryGetValue(item, out var detail);
            // A busy detail keeps its release and the new one waits in _heldReleases, but its
            // texts are refreshed right away.
            if (detail is not null && detail.IsBusy)
            {
                _heldReleases[item] = fresh;
                RefreshItem(item, detail);
            }
            else
            {
                // Dropping any held entry stops an older held release from overwriting this newer
                // one later.
                _heldReleases.Remove(item);
                item.Game.ReplaceRelease(fresh);
                RefreshItem(item, detail);
            }
        }

        // A second pass notifies items only after every release is swapped. Cross-item checks such
        // as IsSuperseded then see every game's new version.
        foreach (var item in _allItems)
        {
            item.NotifyStateChanged();
            if (_details.TryGetValue(item, out var detail))
            {
                detail.NotifyStateChanged();
            }
        }

        _lastResult = result;
        OfflineText = string.Empty; // fresh content invalidates the offline banner
    }

    /// <summary>Re-reads the texts and state of an item and its detail, if built.</summary>
    private static void RefreshItem(GameItemViewModel item, GameDetailViewModel? detail)
    {
        item.RefreshTexts();
        detail?.RefreshTexts();
        detail?.NotifyStateChanged();
    }

    /// <summary>Catches the moved item up once its last action has finished.</summary>
    private void ApplyHeldRelease(GameItemViewModel item, GameDetailViewModel detail)
    {
        // Runs on every IsBusy change but acts only when the detail is idle. Remove both tests for
        // and takes the held release, so it applies once.
        if (detail.IsBusy || !_heldReleases.Remove(item, out var held))
        {
            return;
        }

        item.Game.ReplaceRelease(held);
        item.NotifyStateChanged();
        detail.NotifyStateChanged();
    }

    /// <summary>
    /// Same rule as in ApplyReleases: null entries are skipped and the first entry per id wins.
    /// </summary>
    private static Dictionary<string, Game> GamesById(GameCatalogResult result) =>
        result.Games.Where(g => g is not null).GroupBy(g => g.Id).ToDictionary(g => g.Key, g => g.First());

    private void ApplyTexts(GameCatalogResult result)
    {
        var catalog = GamesById(result);

        foreach (var item in _allItems)
        {
            if (catalog.TryGetValue(item.Game.Id, out var fresh))
            {
                item.Game.ReplaceTexts(fresh);
            }
        }

        // RefreshTexts also rebuilds Groups and the offline text from _lastResult, which this
        // method leaves unchanged.
        RefreshTexts();
    }

    /// <summary>
    /// The offline banner: bundled games get their own text, a cached catalog is labeled with the
    /// date it was stored (short date in the current culture).
    /// </summary>
    private static string FormatOfflineText(GameCatalogResult result) =>
        result.HasBundledGames
            ? BundledOfflineText
            : result.OldestCachedAt is { } storedAt ? CachedOfflineText(storedAt) : string.Empty;

    /// <summary>
    /// The stored time is converted to local time, formatted with the culture's short date pattern
    /// and placed into the cached-offline text.
    /// </summary>
    public static string CachedOfflineText(DateTimeOffset storedAt) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture,
            Strings.LibraryOfflineCached, storedAt.ToLocalTime().ToString("d"));

    private void ShowLoadError()
    {
        // An empty _allItems also makes later re-reads return null until a load succeeds.
        _allItems = [];
        ShowGames([]);
        HasLoadError = true;
    }

    /// <summary>
    /// Fetches what the account may use once it is known who is signed in. The list stays hidden
    /// until it returns. Restartable: a later call cancels this one.
    /// </summary>
    public async Task RefreshAccessAsync()
    {
        // Without an access service or while anonymous, nothing is fetched and the loading state
        // is left as it is.
        if (_access is null || !_signedIn)
        {
            return;
        }

        _accessFetch?.Cancel();
        var request = new CancellationTokenSource();
        _accessFetch = request;
        // While this is set, ShowsGames is false and IsLoading stays true until this request
        // settles.
        _accessLoading = true;
        UpdateLoading();

        GameAccessResult? access = null;
        try
        {
            access = await _access.GetAccessAsync(request.Token);
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
            return; // Superseded: the restart shows its own settling.
        }
        catch (Exception ex)
        {
            // Broader than GameAccessException on purpose: JSON and TLS failures must settle too,
            // not strand the list behind a progress bar.
            _log.Warning($"Loading the game access failed unexpectedly: {ex.GetType().FullName}");
        }

        // A request cancelled after its fetch ended, by sign-out or a newer call, must not touch
        // state; that newer call or OnSignedOut owns _accessLoading.
        if (request.IsCancellationRequested)
        {
            return;
        }

        // A failure keeps the games already served instead of blanking them.
        _allowedIds = access?.Games ?? _allowedIds;
        // Example: a failed fetch leaves access null. The allowed ids and the short code keep
        // their old values, and only the loading flag clears before visibility is re-read.
        ShortCode = access?.ShortCode ?? ShortCode;
        _accessLoading = false;
        UpdateLoading();
        ApplyVisibility();
    }

    /// <summary>
    /// The given ids that can still be requested: games not on offer, named when the catalog knows them.
    /// </summary>
    public IReadOnlyList<GameChoice> ChoicesToRequest(IReadOnlyList<string> ids)
    {
        List<GameChoice> choices = [];
        foreach (var id in ids)
        {
            // An id is skipped when its game is visible, or when the catalog lacks it but the
            // account already holds it.
            var item = _allItems.FirstOrDefault(i => i.Game.Id == id);
            if (item is not null && IsVisible(item))
            {
                continue;
            }

            if (item is null && (_allowedIds?.Contains(id) ?? false))
            {
                continue;
            }

            // Example: an id that is neither in the catalog nor allowed is offered with the id
            // itself as its name.
            choices.Add(new GameChoice(id, item?.Game.Name ?? id));
        }

        return choices;
    }

    /// <summary>
    /// Marks the session as signed in and refreshes the access the server granted.
    /// </summary>
    public Task OnSignedInAsync()
    {
        // ShortCode is cleared so no earlier code shows while the fetch runs.
        _signedIn = true;
        ShortCode = null;
        return RefreshAccessAsync();
    }

    /// <summary>
    /// The signed-out reset: cancels a running access request and returns to the anonymous view.
    /// </summary>
    public void OnSignedOut()
    {
        _signedIn = false;
        _accessFetch?.Cancel();
        _accessFetch = null;
        _allowedIds = null;
        // Unlocks are reset, not dropped, so the items keep the same instances after the next
        // sign-in.
        foreach (var unlock in _unlocks.Values)
        {
            unlock.Reset();
        }

        // With no allowed ids, ApplyVisibility hides access-only games again. FindLocked returns
        // nothing, so the locked group disappears.
        _accessLoading = false;
        ShortCode = null;
        UpdateLoading();
        ApplyVisibility();
    }

    private void UpdateLoading()
    {
        IsLoading = _catalogLoading || _accessLoading;
        // ShowsGames has no backing field, so its change is raised here whenever either flag may
        // have moved.
        OnPropertyChanged(nameof(ShowsGames));
    }

    private bool IsVisible(GameItemViewModel item)
    {
        var game = item.Game;
        // The busy-detail case keeps a game on screen while an action on it runs, even if access
        // is missing.
        return !game.RequiresAccess || game.IsInstalled
            || (_details.TryGetValue(item, out var detail) && detail.IsBusy)
            || (_allowedIds?.Contains(game.Id) ?? false);
    }

    /// <summary>
    /// The experimental game counts as superseded while it is not installed and the stable game
    /// offers the same or a newer version.
    /// </summary>
    private bool IsSuperseded(GameItemViewModel item)
    {
        var game = item.Game;

        // Applies only to the experimental game's id, and only while that game is not installed.
        if (game.Id != "ages-of-crafting-experimental" || game.IsInstalled)
        {
            return false;
        }

        var stable = _allItems.FirstOrDefault(i => i.Game.Id == "ages-of-crafting")?.Game;
        // Example: stable at 1.4 and experimental at 1.3 or 1.4 gives true, and experimental at
        // 1.5 gives false. A missing stable item or a missing version gives false.
        return stable?.AvailableVersion is not null
            && game.AvailableVersion is not null
            && game.AvailableVersion <= stable.AvailableVersion;
    }

    /// <summary>
    /// Publishes the current visibility reading: the groups only when the result differs from the
    /// one on screen, the selection only if the game left this reading or none was selected.
    /// </summary>
    private void ApplyVisibility()
    {
        var items = _allItems.Where(IsVisible).ToList();
        var locked = FindLocked();
        // SequenceEqual compares item references in order, so an unchanged reading returns without
        // rebuilding groups or moving the selection.
        if (items.SequenceEqual(_items) && locked.SequenceEqual(_lockedItems))
        {
            return;
        }

        var selected = SelectedGame;
        _items = items;
        ApplyLocked(locked);
        Groups = BuildGroups();
        // The selection stays while it is in either list. Otherwise the first game of the first
        // group is picked, or null when no group is left.
        if (selected is null || (!_items.Contains(selected) && !_lockedItems.Contains(selected)))
        {
            SelectedGame = Groups.FirstOrDefault()?.Games[0];
        }

        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>Requestable catalog games the account doesn't hold, shown with the commands.</summary>
    private IReadOnlyList<GameItemViewModel> FindLocked()
    {
        // Without invite and request clients there is no way to unlock, so no locked group is
        // shown.
        if (_invites is null && _accessRequests is null)
        {
            return [];
        }

        if (!_signedIn || _allowedIds is null)
        {
            return [];
        }

        // The locked items are exactly the complement of the visible ones.
        return [.. _allItems.Where(i => !IsVisible(i))];
    }

    /// <summary>Publishes the locked reading, with its commands on every detail built so far.</summary>
    private void ApplyLocked(IReadOnlyList<GameItemViewModel> locked)
    {
        _lockedItems = locked;
        foreach (var item in _allItems)
        {
            item.SetLocked(locked.Contains(item));
        }

        // Details built earlier gain or lose their unlock commands as their lock changes.
        foreach (var (item, detail) in _details)
        {
            detail.SetUnlock(UnlockFor(item), item.IsLocked);
        }
    }

    private GameUnlockViewModel? UnlockFor(GameItemViewModel item)
    {
        if (_invites is null && _accessRequests is null)
        {
            return null;
        }

        // An existing unlock is returned whatever the lock state. A new one is made only for a
        // locked item and starts loading its requestable state at once.
        if (_unlocks.TryGetValue(item, out var unlock))
        {
            return unlock;
        }

        if (!item.IsLocked)
        {
            return null;
        }

        // RefreshAccessAsync is passed in so the unlock can trigger a new access reading.
        unlock = new GameUnlockViewModel(item.Game.Id, _invites, _accessRequests, RefreshAccessAsync);
        _unlocks.Add(item, unlock);
        unlock.LoadRequestableAsync();
        return unlock;
    }

    private void ShowGames(IReadOnlyList<GameItemViewModel> items)
    {
        // Clearing the selection first unmarks the old item and sets Detail to null before the
        // details are dropped. The later assignment then always counts as a change.
        SelectedGame = null;
        _details.Clear();
        _heldReleases.Clear();
        _unlocks.Clear();
        _items = items;
        ApplyLocked(FindLocked());
        Groups = BuildGroups();
        // Games[0] exists because AddGroup skips empty groups; with no group at all, the selection
        // stays null.
        SelectedGame = Groups.FirstOrDefault()?.Games[0];
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>
    /// Installed games first, available second, locked last; empty groups are left out.
    /// </summary>
    private IReadOnlyList<GameGroupViewModel> BuildGroups()
    {
        List<GameGroupViewModel> groups = [];
        AddGroup(groups, InstalledGroupTitle, [.. _items.Where(i => i.Game.IsInstalled)]);
        AddGroup(groups, AvailableGroupTitle, [.. _items.Where(i => !i.Game.IsInstalled)]);
        AddGroup(groups, LockedGroupTitle, _lockedItems);
        return groups;
    }

    private static void AddGroup(List<GameGroupViewModel> groups, string title, IReadOnlyList<GameItemViewModel> games)
    {
        if (games.Count == 0)
        {
            return;
        }

        groups.Add(new GameGroupViewModel(title, games));
    }

    private void Select(GameItemViewModel item) => SelectedGame = item;

    /// <summary>
    /// The old item is unmarked and the new one marked, so the selection mark follows SelectedGame.
    /// </summary>
    partial void OnSelectedGameChanged(GameItemViewModel? oldValue, GameItemViewModel? newValue)
    {
        if (oldValue is not null)
        {
            oldValue.IsSelected = false;
        }

        Detail = newValue is null ? null : GetDetail(newValue);
        if (newValue is not null)
        {
            newValue.IsSelected = true;
        }
    }

    private GameDetailViewModel GetDetail(GameItemViewModel item)
    {
        if (_details.TryGetValue(item, out var detail))
        {
            return detail;
        }

        // The detail reads the item's IsUnavailable as its superseded state and reports action
        // changes through OnGameStateChanged.
        detail = new GameDetailViewModel(item.Game, _services,
            stateChanged: () => OnGameStateChanged(item),
            isUnavailable: () => item.IsUnavailable);
        detail.SetUnlock(UnlockFor(item), item.IsLocked);
        // Each IsBusy change of this detail tries to apply a release held for its item.
        detail.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(GameDetailViewModel.IsBusy))
            {
                ApplyHeldRelease(item, detail);
            }
        };
        _details.Add(item, detail);
        return detail;
    }

    /// <summary>An install/update/start/cancel changed its status text and button mode.</summary>
    private void OnGameStateChanged(GameItemViewModel item)
    {
        // The item re-reads its status first. Rebuilding Groups then re-sorts it by its installed
        // state.
        item.NotifyStateChanged();

        // The library tab groups games by installed state, so a finished install/update/uninstall moves
        // its card between groups instead of leaving it stranded in the old one.
        Groups = BuildGroups();
    }

    /// <summary>Forwards a launcher state change (the lock) to every detail built so far.</summary>
    private void OnLauncherStatusChanged()
    {
        foreach (var detail in _details.Values)
        {
            detail.NotifyLauncherStatusChanged();
        }
    }

    /// <summary>Refreshes every built detail's playtime after the session totals change.</summary>
    private void RefreshPlayTimes()
    {
        foreach (var detail in _details.Values)
        {
            detail.RefreshPlayTime();
        }
    }
}
