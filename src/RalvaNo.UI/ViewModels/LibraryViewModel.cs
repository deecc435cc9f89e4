/*
 * Backs the library palette. The licence state decides whether the category tree and asset list
 * are filled, and ApplyAsync is the one place that rebuilds them after a first open, sign-in,
 * sign-out or licence change. After a rebuild it lists All assets and runs both update checks.
 * Selecting a tile starts a detail load kept in _detail. InsertAsync awaits that load, then picks
 * a format, downloads it through the cache and hands the file to the CAD host.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using RalvaNo.ApiClient;
using RalvaNo.Core;
using RalvaNo.Core.Services;
using RalvaNo.Models;
using RalvaNo.UI.Mvvm;

namespace RalvaNo.UI.ViewModels;

/// <summary>
/// The library palette on the services the plug-in composes: sign-in, the category tree and its
/// assets, insert, feedback, scripts and updates. A failure ends on the status line; nothing
/// throws into a command.
/// </summary>
public sealed class LibraryViewModel : ViewModelBase
{
    /// <summary>
    /// Built once: the status line shown when the user is unlicensed and the licence state carries
    /// no message of its own.
    /// </summary>
    private static readonly string SignInLine = Sentence(LicenseMessages.Describe("missing_license"));

    /// <summary>
    /// Every licence, catalogue, download, platform and update call goes through this one bundle.
    /// </summary>
    private readonly RalvaNoServices _services;
    private bool _isLicensed;
    private string _statusMessage = "";
    private string _licenseKey = "";
    private AssetTileViewModel? _selectedAsset;
    /// <summary>The detail load of the selected asset, which an insert waits for.</summary>
    private Task _detail = Task.CompletedTask;
    private double _downloadProgress;
    private bool _isFeedbackOpen;
    /// <summary>
    /// The feedback form starts on Question, the last of FeedbackKindOptions.
    /// </summary>
    private string _feedbackKind = FeedbackKinds.Question;
    private string _feedbackSubject = "";
    private string _feedbackBody = "";
    private bool _isScriptsOpen;
    private LibraryUpdates? _libraryUpdates;
    private AppUpdateStatus? _appUpdateStatus;
    private double _appUpdateProgress;

    /// <summary>
    /// The two CanExecute predicates read SelectedAsset and AppUpdateStatus, so their setters must
    /// raise CanExecuteChanged or the buttons would not follow state changes.
    /// </summary>
    public LibraryViewModel(RalvaNoServices services)
    {
        _services = services;
        LoginCommand = new AsyncRelayCommand(LoginAsync);
        LogoutCommand = new AsyncRelayCommand(LogoutAsync);
        InsertCommand = new AsyncRelayCommand(InsertAsync, () => SelectedAsset is not null);
        SubmitFeedbackCommand = new AsyncRelayCommand(SubmitFeedbackAsync);
        ShowScriptsCommand = new AsyncRelayCommand(ShowScriptsAsync);
        DownloadAppUpdateCommand = new AsyncRelayCommand(DownloadAppUpdateAsync,
            () => AppUpdateStatus?.Phase == AppUpdatePhase.Available);
    }

    public ObservableCollection<CategoryNodeViewModel> Categories { get; } = new();
    public ObservableCollection<AssetTileViewModel> Assets { get; } = new();
    public ObservableCollection<FeedbackTicket> FeedbackTickets { get; } = new();
    public ObservableCollection<ScriptTool> ScriptTools { get; } = new();
    /// <summary>
    /// The order here is the order the kind picker shows: Bug, Wish, Question.
    /// </summary>
    public IReadOnlyList<string> FeedbackKindOptions { get; } =
        new[] { FeedbackKinds.Bug, FeedbackKinds.Wish, FeedbackKinds.Question };

    public AsyncRelayCommand LoginCommand { get; }
    public AsyncRelayCommand LogoutCommand { get; }
    /// <summary>Runs with an asset selected and no insert under way.</summary>
    public AsyncRelayCommand InsertCommand { get; }
    public AsyncRelayCommand SubmitFeedbackCommand { get; }
    public AsyncRelayCommand ShowScriptsCommand { get; }
    /// <summary>The palette's "Update": runs while a newer add-in is available.</summary>
    public AsyncRelayCommand DownloadAppUpdateCommand { get; }

    public bool IsLicensed
    {
        get => _isLicensed;
        private set => Set(ref _isLicensed, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => Set(ref _statusMessage, value);
    }

    public string LicenseKey
    {
        get => _licenseKey;
        set => Set(ref _licenseKey, value);
    }

    /// <summary>
    /// Selecting a tile loads its full asset, with every format, into the tile.
    /// </summary>
    public AssetTileViewModel? SelectedAsset
    {
        get => _selectedAsset;
        set
        {
            // When Set reports no change, a reselect of the same tile neither refreshes the
            // command nor reloads the detail.
            if (!Set(ref _selectedAsset, value)) return;
            InsertCommand.RaiseCanExecuteChanged();
            // A null selection keeps the last _detail task; a later insert needs a tile, so it
            // never waits on a stale load for a cleared selection.
            if (value is not null) _detail = LoadDetailAsync(value);
        }
    }

    public double DownloadProgress
    {
        get => _downloadProgress;
        private set => Set(ref _downloadProgress, value);
    }

    public bool IsFeedbackOpen
    {
        get => _isFeedbackOpen;
        set => Set(ref _isFeedbackOpen, value);
    }

    public string FeedbackKind
    {
        get => _feedbackKind;
        set => Set(ref _feedbackKind, value);
    }

    public string FeedbackSubject
    {
        get => _feedbackSubject;
        set => Set(ref _feedbackSubject, value);
    }

    public string FeedbackBody
    {
        get => _feedbackBody;
        set => Set(ref _feedbackBody, value);
    }

    public bool IsScriptsOpen
    {
        get => _isScriptsOpen;
        private set => Set(ref _isScriptsOpen, value);
    }

    public LibraryUpdates? LibraryUpdates
    {
        get => _libraryUpdates;
        private set => Set(ref _libraryUpdates, value);
    }

    public AppUpdateStatus? AppUpdateStatus
    {
        get => _appUpdateStatus;
        private set
        {
            // The Update button is re-evaluated only when the status object actually changed.
            if (Set(ref _appUpdateStatus, value)) DownloadAppUpdateCommand.RaiseCanExecuteChanged();
        }
    }

    public double AppUpdateProgress
    {
        get => _appUpdateProgress;
        private set => Set(ref _appUpdateProgress, value);
    }

    /// <summary>The palette's first open: checks the licence and, when licensed, loads the library.</summary>
    public async Task InitializeAsync()
    {
        try
        {
            // Any failure in the refresh or the rebuild lands on the status line through Report.
            await ApplyAsync(await _services.License.RefreshAsync());
        }
        catch (Exception ex)
        {
            Report(ex);
        }
    }

    /// <summary>A reopen: checks the licence again and loads or clears the library when that changed it.</summary>
    public async Task RevalidateAsync()
    {
        try
        {
            var state = await _services.License.RefreshAsync();
            // The library is rebuilt only when the licensed flag flips; otherwise only the message
            // is refreshed, so a reopen keeps the current selection and list.
            if (state.IsLicensed != IsLicensed) await ApplyAsync(state);
            else StatusMessage = StatusFor(state);
        }
        catch (Exception ex)
        {
            Report(ex);
        }
    }

    /// <summary>
    /// Lists a node's assets: a category's by its id, every asset for All, and the stored ids for
    /// Favorites and Recent.
    /// </summary>
    public async Task SelectCategoryAsync(CategoryNodeViewModel node)
    {
        try
        {
            // Fetched first because the ids serve twice: as the Favorites list itself and as the
            // star flag on every tile listed below.
            var favorites = await _services.Favorites.GetIdsAsync();
            // Favorites and Recent fetch each stored id one by one. Every other kind runs a
            // search: a Category node passes its id, and All passes null, which lists every asset.
            IEnumerable<Asset> assets = node.Kind switch
            {
                CategoryNodeKind.Favorites => await GetAllAsync(favorites),
                CategoryNodeKind.Recent => await GetAllAsync(await _services.Recent.GetIdsAsync()),
                _ => (await _services.Assets.SearchAsync(new AssetQuery
                {
                    CategoryId = node.Kind == CategoryNodeKind.Category ? node.Id : null,
                })).Assets,
            };
            // The selection and the list are cleared only after the fetch succeeded, so a failed
            // fetch leaves the previous list on screen.
            SelectedAsset = null;
            Assets.Clear();
            foreach (var asset in assets) Assets.Add(new AssetTileViewModel(asset, favorites.Contains(asset.Id)));
        }
        catch (Exception ex)
        {
            Report(ex);
        }
    }

    /// <summary>Opens the feedback section with the user's tickets.</summary>
    public async Task OpenFeedbackAsync()
    {
        // The section opens before the load, so it shows even when loading the tickets fails.
        IsFeedbackOpen = true;
        await LoadFeedbackAsync();
    }

    /// <summary>The library's "what's new" count since the last sync.</summary>
    public async Task CheckForUpdatesAsync()
    {
        try
        {
            LibraryUpdates = await _services.Updates.CheckAsync();
        }
        catch (Exception ex)
        {
            Report(ex);
        }
    }

    /// <summary>Checks for a newer add-in; a manual check skips the check interval.</summary>
    public async Task CheckAppUpdateAsync(bool manual)
    {
        try
        {
            AppUpdateStatus = await _services.AppUpdate.CheckAsync(force: manual);
        }
        catch (Exception ex)
        {
            Report(ex);
        }
    }

    /// <summary>
    /// Resets the selection, assets and tree for every state. An unlicensed state stops here with
    /// an empty palette. A GetTreeAsync failure propagates to the caller's catch and leaves only
    /// the three fixed nodes.
    /// </summary>
    private async Task ApplyAsync(LicenseState state)
    {
        IsLicensed = state.IsLicensed;
        StatusMessage = StatusFor(state);
        SelectedAsset = null;
        Assets.Clear();
        Categories.Clear();
        if (!state.IsLicensed) return;

        // The fixed nodes go first so that Categories[0] below is always All assets.
        Categories.Add(new CategoryNodeViewModel("All assets", CategoryNodeKind.All));
        Categories.Add(new CategoryNodeViewModel("Favorites", CategoryNodeKind.Favorites));
        Categories.Add(new CategoryNodeViewModel("Recent", CategoryNodeKind.Recent));
        foreach (var category in await _services.Categories.GetTreeAsync())
            Categories.Add(CategoryNodeViewModel.FromModel(category));
        await SelectCategoryAsync(Categories[0]);
        // Both update checks catch their own failures, so a failed check does not undo the rebuilt
        // library.
        await CheckForUpdatesAsync();
        await CheckAppUpdateAsync(manual: false);
    }

    /// <summary>
    /// Fetches one asset per id in order; an empty list gives an empty result, and one failing id
    /// fails the whole list into the caller's catch.
    /// </summary>
    private async Task<List<Asset>> GetAllAsync(IReadOnlyList<string> ids)
    {
        var assets = new List<Asset>();
        foreach (var id in ids) assets.Add(await _services.Assets.GetAsync(id));
        return assets;
    }

    /// <summary>
    /// Errors end on the status line and are not rethrown, so awaiting _detail in InsertAsync never
    /// throws.
    /// </summary>
    private async Task LoadDetailAsync(AssetTileViewModel tile)
    {
        try
        {
            tile.ApplyDetail(await _services.Assets.GetAsync(tile.Id));
        }
        catch (Exception ex)
        {
            Report(ex);
        }
    }

    private async Task LoginAsync()
    {
        try
        {
            // A rejected key shows the result's message, or nothing, and the key stays in the box
            // for correction.
            var result = await _services.License.LoginAsync(LicenseKey);
            if (!result.Success)
            {
                StatusMessage = result.Message ?? "";
                return;
            }
            // The key is cleared only on success, before the library is rebuilt for the new state.
            LicenseKey = "";
            await ApplyAsync(result.State);
        }
        catch (Exception ex)
        {
            Report(ex);
        }
    }

    private async Task LogoutAsync()
    {
        try
        {
            await _services.License.LogoutAsync();
            // Applies whatever state the licence service holds after the sign-out.
            await ApplyAsync(_services.License.Current);
        }
        catch (Exception ex)
        {
            Report(ex);
        }
    }

    /// <summary>
    /// Downloads the selected asset's default format through the cache and hands the local file to
    /// the CAD host, which asks for the insertion point; a finished insert is remembered as recent.
    /// </summary>
    private async Task InsertAsync()
    {
        // The tile is captured once, so a selection change during the awaits below does not switch
        // the asset being inserted.
        var tile = SelectedAsset;
        if (tile is null) return;
        try
        {
            // Waits for the detail load, because tile.Asset gains its full format list only when
            // that load finishes.
            await _detail;
            var asset = tile.Asset;
            // A format flagged default in the full list wins; otherwise the asset's DefaultFormat
            // is used; neither gives the message below.
            var format = asset.Formats.FirstOrDefault(f => f.IsDefault) ?? asset.DefaultFormat;
            if (format is null)
            {
                StatusMessage = asset.Name + " has no file to insert.";
                return;
            }

            StatusMessage = "Downloading " + asset.Name + "...";
            // The download reports progress through DownloadProgress; the file comes from the
            // cache when it is already stored.
            var file = await _services.Downloads.GetLocalFileAsync(asset, format,
                new Progress<double>(p => DownloadProgress = p));
            // The block takes the name the format's insertion metadata gives, else the asset's.
            var blockName = format.InsertionMetadata is not null
                && format.InsertionMetadata.TryGetValue("block_name", out var name) && name is not null
                ? name.ToString() : asset.Name;
            // A false result reads as a cancelled insert, so the asset is not recorded as recent.
            if (!_services.Platform.InsertBlock(file.LocalPath, blockName, format.RecommendedLayer))
            {
                StatusMessage = "Insert cancelled.";
                return;
            }

            // Only a completed insert reaches this line and is added to Recent.
            await _services.Recent.RecordAsync(asset.Id);
            StatusMessage = asset.Name + " inserted.";
        }
        catch (Exception ex)
        {
            Report(ex);
        }
    }

    private async Task LoadFeedbackAsync()
    {
        try
        {
            var tickets = await _services.Feedback.ListAsync();
            FeedbackTickets.Clear();
            foreach (var ticket in tickets) FeedbackTickets.Add(ticket);
        }
        catch (Exception ex)
        {
            Report(ex);
        }
    }

    private async Task SubmitFeedbackAsync()
    {
        try
        {
            // No contact email is sent. Subject and body are cleared only after a successful send,
            // so a failure keeps the user's text. The kind stays as chosen.
            await _services.Feedback.SubmitAsync(FeedbackKind, FeedbackSubject, FeedbackBody, null);
            FeedbackSubject = "";
            FeedbackBody = "";
            StatusMessage = "Thank you, your feedback was sent.";
            // Reloads the ticket list after the send.
            await LoadFeedbackAsync();
        }
        catch (Exception ex)
        {
            Report(ex);
        }
    }

    private async Task ShowScriptsAsync()
    {
        // The section opens before the refresh, so it shows even when the refresh fails.
        IsScriptsOpen = true;
        try
        {
            await _services.Scripts.RefreshAsync();
            ScriptTools.Clear();
            // The list is rebuilt from GetTools after the refresh, whatever the refresh itself
            // kept.
            foreach (var tool in _services.Scripts.GetTools()) ScriptTools.Add(tool);
        }
        catch (Exception ex)
        {
            Report(ex);
        }
    }

    /// <summary>Downloads the available add-in; once Ready it installs when AutoCAD closes.</summary>
    private async Task DownloadAppUpdateAsync()
    {
        try
        {
            // Assigning the returned status re-evaluates the Update button. For example, a hash
            // mismatch returns Available with a message, and that message becomes the status line.
            var status = await _services.AppUpdate.DownloadAsync(new Progress<double>(p => AppUpdateProgress = p));
            AppUpdateStatus = status;
            StatusMessage = status.Phase == AppUpdatePhase.Ready
                ? "Version " + status.Release.Version + " is downloaded. It installs when you close AutoCAD."
                : status.Message ?? "";
        }
        catch (Exception ex)
        {
            Report(ex);
        }
    }

    /// <summary>
    /// The state's own message wins. Without one, a licensed state shows nothing and an unlicensed
    /// one shows SignInLine.
    /// </summary>
    private static string StatusFor(LicenseState state) => state.Message ?? (state.IsLicensed ? "" : SignInLine);

    /// <summary>A licence code reads as LicenseMessages' sentence; any other failure as its message.</summary>
    private void Report(Exception ex) =>
        StatusMessage = ex is RalvaNoApiException api && api.IsLicenseProblem
            ? Sentence(LicenseMessages.Describe(api.Code, api.Message))
            : ex.Message;

    /// <summary>
    /// The headline stands alone when there is no advice; otherwise the two are joined with a
    /// space.
    /// </summary>
    private static string Sentence(LicenseMessages.Advice advice) =>
        string.IsNullOrEmpty(advice.WhatToDo) ? advice.Headline : advice.Headline + " " + advice.WhatToDo;
}
