/*
 * Drives the main window: it holds the account and live-task lists, the RTMP fields for the
 * selected account and the license and sign-in texts, and turns UI commands into calls on
 * App.Services. LoadAsync has to run first: it subscribes to license changes, sets the license
 * state, loads data and reads the diagnostic log. Most task actions end in ReloadDataAsync, which
 * rereads the repository and the task store and rebuilds both collections. Adding or removing an
 * account and deleting a task edit the collections directly instead. Whether the legacy license or
 * the auth session gates actions is decided on every call by IsLegacyLicenseGateEnabled.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.Services;
using TikTokLiveControl.Core.Services.Auth;

namespace TikTokLiveControl.App.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    private AccountModel? _selectedAccount;
    /// <summary>
    /// Starting value of Address; nothing in this class assigns Address afterwards.
    /// </summary>
    private string _address = "https://www.tiktok.com/login";
    private string _rtmpUrl = string.Empty;
    private string _streamKey = string.Empty;
    private string _roomId = string.Empty;
    private string _rtmpSourceText = "Source: not fetched";
    private string _rtmpCompleteText = "更新时间：未获取";
    private string _diagnosticText = string.Empty;
    private string _didStreamKeyStatusText = string.Empty;
    /// <summary>
    /// Starts as a default instance, so QuotaText and the other license texts can be read before
    /// RefreshLicenseState runs.
    /// </summary>
    private LicenseState _licenseState = new();

    public ObservableCollection<AccountModel> Accounts { get; } = [];
    public ObservableCollection<LiveTaskModel> Tasks { get; } = [];

    /// <summary>
    /// Setting this only raises the change; it loads no RTMP data, so callers follow it with
    /// LoadSelectedAccountRtmpAsync when the fields should match the account.
    /// </summary>
    public AccountModel? SelectedAccount
    {
        get => _selectedAccount;
        set => SetProperty(ref _selectedAccount, value);
    }

    public LicenseState LicenseState
    {
        get => _licenseState;
        set
        {
            // The five dependent texts are raised only when SetProperty reports a change;
            // assigning an equal value raises nothing.
            if (SetProperty(ref _licenseState, value))
            {
                OnPropertyChanged(nameof(QuotaText));
                OnPropertyChanged(nameof(DeviceQuotaText));
                OnPropertyChanged(nameof(ExpireText));
                OnPropertyChanged(nameof(LicenseStatusText));
                // AccountEmailText reads the auth session directly, yet it is refreshed only when
                // a new license state is assigned here.
                OnPropertyChanged(nameof(AccountEmailText));
            }
        }
    }

    public string Address
    {
        get => _address;
        set => SetProperty(ref _address, value);
    }

    public string RtmpUrl
    {
        get => _rtmpUrl;
        set => SetProperty(ref _rtmpUrl, value);
    }

    public string StreamKey
    {
        get => _streamKey;
        set => SetProperty(ref _streamKey, value);
    }

    public string RoomId
    {
        get => _roomId;
        set => SetProperty(ref _roomId, value);
    }

    public string RtmpSourceText
    {
        get => _rtmpSourceText;
        set => SetProperty(ref _rtmpSourceText, value);
    }

    public string RtmpCompleteText
    {
        get => _rtmpCompleteText;
        set => SetProperty(ref _rtmpCompleteText, value);
    }

    public string DiagnosticText
    {
        get => _diagnosticText;
        set => SetProperty(ref _diagnosticText, value);
    }

    public string DidStreamKeyStatusText
    {
        get => _didStreamKeyStatusText;
        set => SetProperty(ref _didStreamKeyStatusText, value);
    }

    /// <summary>
    /// The task count over the license limit, falling back to the MaxAccounts setting when the
    /// limit is null: 3 tasks, no limit and MaxAccounts 5 give "3/5". Changes to Tasks raise
    /// nothing here, so every code path that edits Tasks raises QuotaText itself.
    /// </summary>
    public string QuotaText => $"{Tasks.Count}/{LicenseState.MaxStreamingTasks?.ToString() ?? App.Services.Settings.Settings.MaxAccounts.ToString()}";
    /// <summary>
    /// Missing counts show as "-": 1 current device and no maximum give "1/-".
    /// </summary>
    public string DeviceQuotaText => $"{LicenseState.CurrentDevices?.ToString() ?? "-"}/{LicenseState.MaxDevices?.ToString() ?? "-"}";
    public string ExpireText => LicenseState.ExpiresAt?.ToString("yyyy-MM-dd HH:mm") ?? "not authorized";
    public string LicenseStatusText => LicenseState.StatusText;
    /// <summary>
    /// Computed from the auth session on each read, not from LicenseState.
    /// </summary>
    public string AccountEmailText => FormatCurrentAccountText(App.Services.AuthSession.CurrentState);

    public RelayCommand AddAccountCommand { get; }
    public RelayCommand RemoveAccountCommand { get; }
    public RelayCommand OpenAccountCommand { get; }
    public RelayCommand CreateTaskCommand { get; }
    public RelayCommand PauseAllCommand { get; }
    public RelayCommand StartTaskCommand { get; }
    public RelayCommand StopTaskCommand { get; }
    public RelayCommand PauseResumeTaskCommand { get; }
    public RelayCommand DeleteTaskCommand { get; }
    public RelayCommand OpenTaskLogCommand { get; }
    public RelayCommand SaveRtmpCommand { get; }
    public RelayCommand CopyRtmpCommand { get; }
    public RelayCommand CopyStreamKeyCommand { get; }
    public RelayCommand CopyAllCommand { get; }
    public RelayCommand LoadDiagnosticsCommand { get; }

    public event Action<AccountModel>? OpenAccountRequested;
    public event Action<LiveTaskModel>? OpenTaskLogRequested;

    public MainViewModel()
    {
        // Per-item commands get a canExecute that needs the matching model type, so controls bound
        // with any other parameter stay disabled. The async lambdas are stored as plain Actions,
        // so Execute returns at the first await and the work goes on afterwards.
        AddAccountCommand = new RelayCommand(async _ => await AddAccountAsync());
        RemoveAccountCommand = new RelayCommand(async parameter => await RemoveAccountAsync(parameter as AccountModel), parameter => parameter is AccountModel);
        OpenAccountCommand = new RelayCommand(async parameter => await OpenAccountAsync(parameter as AccountModel), parameter => parameter is AccountModel);
        CreateTaskCommand = new RelayCommand(async _ => await CreateTaskAsync());
        PauseAllCommand = new RelayCommand(async _ => await PauseAllAsync());
        StartTaskCommand = new RelayCommand(async parameter => await StartTaskAsync(parameter as LiveTaskModel), parameter => parameter is LiveTaskModel);
        StopTaskCommand = new RelayCommand(async parameter => await StopTaskAsync(parameter as LiveTaskModel), parameter => parameter is LiveTaskModel);
        PauseResumeTaskCommand = new RelayCommand(async parameter => await PauseResumeTaskAsync(parameter as LiveTaskModel), parameter => parameter is LiveTaskModel);
        DeleteTaskCommand = new RelayCommand(async parameter => await DeleteTaskAsync(parameter as LiveTaskModel), parameter => parameter is LiveTaskModel);
        // The direct cast depends on the canExecute check that the parameter is a LiveTaskModel.
        OpenTaskLogCommand = new RelayCommand(parameter => OpenTaskLogRequested?.Invoke((LiveTaskModel)parameter!), parameter => parameter is LiveTaskModel);
        SaveRtmpCommand = new RelayCommand(async _ => await SaveRtmpAsync());
        CopyRtmpCommand = new RelayCommand(_ => Clipboard.SetText(RtmpUrl ?? string.Empty));
        CopyStreamKeyCommand = new RelayCommand(_ => Clipboard.SetText(StreamKey ?? string.Empty));
        // The copy is built from the editable fields, but FullPushUrl comes from the selected
        // account's stored info, so it does not reflect unsaved edits.
        CopyAllCommand = new RelayCommand(_ => Clipboard.SetText(new RtmpInfoModel
        {
            RtmpUrl = RtmpUrl,
            StreamKey = StreamKey,
            RoomId = RoomId,
            FullPushUrl = SelectedAccount?.RtmpInfo?.FullPushUrl ?? string.Empty
        }.ToCopyText()));
        LoadDiagnosticsCommand = new RelayCommand(_ => LoadDiagnostics());
    }

    public async Task LoadAsync()
    {
        // Each call adds another handler, so LoadAsync is meant to run once. The handler assigns
        // through the WPF dispatcher; when the legacy gate is off, the incoming state is ignored
        // and the auth session state is converted instead.
        App.Services.License.StateChanged += state => Application.Current.Dispatcher.Invoke(() => LicenseState = IsLegacyLicenseGateEnabled()
            ? state
            : App.Services.AuthSession.CurrentState.ToLicenseState(App.Services.Settings.Settings.MaxAccounts));
        // The license state is set before the data loads so QuotaText is computed with the right
        // limit. The DID status then describes whatever SelectedAccount is after the reload, which
        // may be null.
        RefreshLicenseState();
        await ReloadDataAsync();
        await RefreshDidStreamKeyStatusAsync(SelectedAccount);
        LoadDiagnostics();
    }

    public async Task ReloadDataAsync()
    {
        // The id is saved because the collections are rebuilt with new instances; the selection is
        // then found again by case-insensitive id, or becomes null if the account is gone.
        var selectedId = SelectedAccount?.Id;
        // Both loads finish before the single dispatched block swaps the collections, so the UI
        // never shows accounts from one load next to tasks from another.
        var data = await App.Services.Repository.LoadAsync();
        var tasks = await App.Services.Tasks.LoadAllAsync();
        await UiDispatcher.InvokeAsync(() =>
        {
            Accounts.Clear();
            foreach (var account in data.Accounts)
            {
                Accounts.Add(account);
            }

            Tasks.Clear();
            foreach (var task in tasks)
            {
                Tasks.Add(task);
            }

            if (!string.IsNullOrWhiteSpace(selectedId))
            {
                SelectedAccount = Accounts.FirstOrDefault(account => string.Equals(account.Id, selectedId, StringComparison.OrdinalIgnoreCase));
            }

            // Each field falls back to the global RtmpInfo when there is no selection, no account
            // info, or a null value for that field; with nothing selected, the global values are
            // shown.
            RtmpUrl = SelectedAccount?.RtmpInfo?.RtmpUrl ?? data.RtmpInfo.RtmpUrl;
            StreamKey = SelectedAccount?.RtmpInfo?.StreamKey ?? data.RtmpInfo.StreamKey;
            RoomId = SelectedAccount?.RtmpInfo?.RoomId ?? data.RtmpInfo.RoomId;
            ApplyRtmpInfoText(SelectedAccount?.RtmpInfo ?? data.RtmpInfo);
            OnPropertyChanged(nameof(QuotaText));
        });
        // This runs after the dispatched block has finished, so the logged count is the rebuilt
        // one.
        App.Services.Logger.Info($"MainViewModel.ReloadDataAsync loaded Accounts.Count={Accounts.Count}, DataPath={TikTokLiveControl.Infrastructure.AppPaths.Resolve(App.Services.Settings.Settings.DatabasePath)}");
    }

    /// <summary>
    /// A null account returns early and leaves the current fields as they are. Otherwise the RTMP
    /// service's copy overwrites the fields and the account's cached RtmpInfo, and the DID status
    /// is refreshed last.
    /// </summary>
    public async Task LoadSelectedAccountRtmpAsync(AccountModel? account)
    {
        if (account is null)
        {
            return;
        }

        var info = await App.Services.Rtmp.LoadForAccountAsync(account.Id);
        RtmpUrl = info.RtmpUrl;
        StreamKey = info.StreamKey;
        RoomId = info.RoomId;
        account.RtmpInfo = info;
        ApplyRtmpInfoText(info);
        await RefreshDidStreamKeyStatusAsync(account);
    }

    /// <summary>
    /// The source follows the same gate as IsCurrentAuthorizationValid, so the displayed state and
    /// the checks agree.
    /// </summary>
    public void RefreshLicenseState()
    {
        LicenseState = IsLegacyLicenseGateEnabled()
            ? App.Services.License.CurrentState
            : App.Services.AuthSession.CurrentState.ToLicenseState(App.Services.Settings.Settings.MaxAccounts);
    }

    /// <summary>
    /// Also makes the account the selected one. Status goes by precedence: complete means
    /// "fetched", else filled means "incomplete", else "missing".
    /// </summary>
    public void ApplyStreamKeyResult(AccountModel account, RtmpInfoModel info)
    {
        UiDispatcher.Post(() =>
        {
            SelectedAccount = account;
            RtmpUrl = info.RtmpUrl;
            StreamKey = info.StreamKey;
            RoomId = info.RoomId;
            account.RtmpInfo = info;
            account.StreamStatus = info.IsComplete ? "stream key fetched" : info.IsFilled ? "stream key incomplete" : "stream key missing";
            ApplyRtmpInfoText(info);
        });
    }

    /// <summary>
    /// First patches the passed instance from the stored copy, if one with RtmpInfo exists. It then
    /// reloads everything, selects the rebuilt instance with the same id and reloads its RTMP data
    /// from the RTMP service, which has the last word on the fields.
    /// </summary>
    public async Task ReloadAccountStreamInfoAsync(AccountModel account)
    {
        if (account is null)
        {
            return;
        }

        var data = await App.Services.Repository.LoadAsync();
        var refreshed = data.Accounts.FirstOrDefault(item => string.Equals(item.Id, account.Id, StringComparison.OrdinalIgnoreCase));
        if (refreshed?.RtmpInfo is not null)
        {
            account.RtmpInfo = refreshed.RtmpInfo;
            account.LastStreamInfo = refreshed.LastStreamInfo;
            account.StreamStatus = refreshed.StreamStatus;
            ApplyStreamKeyResult(account, refreshed.RtmpInfo);
        }

        await ReloadDataAsync();
        var reloaded = Accounts.FirstOrDefault(item => string.Equals(item.Id, account.Id, StringComparison.OrdinalIgnoreCase));
        if (reloaded is not null)
        {
            SelectedAccount = reloaded;
            await LoadSelectedAccountRtmpAsync(reloaded);
        }
    }

    public async Task RefreshDidStreamKeyStatusAsync(AccountModel? account)
    {
        var message = await App.Services.DidStreamKeys.DescribeAccountBindingAsync(account);
        DidStreamKeyStatusText = message;
    }

    /// <summary>
    /// Runs the same authorization and local-test checks as a manual start.
    /// </summary>
    public async Task StartTaskAfterStreamKeyAsync(LiveTaskModel task)
    {
        await StartTaskAsync(task);
    }

    private async Task AddAccountAsync()
    {
        // The name comes from the current count: with 2 accounts it is "Account 3". After removals
        // a name can repeat.
        var account = await App.Services.Accounts.AddAsync($"Account {Accounts.Count + 1}");
        await UiDispatcher.InvokeAsync(() =>
        {
            Accounts.Add(account);
            SelectedAccount = account;
            OnPropertyChanged(nameof(QuotaText));
        });
    }

    private async Task RemoveAccountAsync(AccountModel? account)
    {
        if (account is null)
        {
            return;
        }

        var result = MessageBox.Show($"Remove {account.DisplayName}?", "Remove account", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // The ids are collected before deleting, since they decide which rows to drop from Tasks
        // afterwards without a full reload.
        var deletedTaskIds = Tasks
            .Where(task => string.Equals(task.AccountId, account.Id, StringComparison.OrdinalIgnoreCase))
            .Select(task => task.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The account's tasks are deleted before the account itself.
        await App.Services.Tasks.Manager.DeleteTasksForAccountAsync(account.Id);
        await App.Services.Accounts.DeleteAsync(account.Id);
        await UiDispatcher.InvokeAsync(() =>
        {
            Accounts.Remove(account);
            foreach (var task in Tasks.Where(task => deletedTaskIds.Contains(task.Id)).ToList())
            {
                Tasks.Remove(task);
            }

            if (SelectedAccount?.Id == account.Id)
            {
                SelectedAccount = null;
            }

            OnPropertyChanged(nameof(QuotaText));
        });
    }

    private Task OpenAccountAsync(AccountModel? account)
    {
        if (account is null)
        {
            return Task.CompletedTask;
        }

        SelectedAccount = account;
        OpenAccountRequested?.Invoke(account);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Creates nothing: it checks authorization, points the user to another entry for task setup
    /// and reloads.
    /// </summary>
    private async Task CreateTaskAsync()
    {
        if (!IsCurrentAuthorizationValid())
        {
            MessageBox.Show("Account authorization is unavailable. Please log in or check the subscription.", "Authorization unavailable", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        MessageBox.Show("Use the main task configuration entry to create or edit live tasks.", "Create task", MessageBoxButton.OK, MessageBoxImage.Information);
        await ReloadDataAsync();
    }

    private async Task PauseAllAsync()
    {
        // Works on a snapshot, so the live collection is not being enumerated across awaits.
        // Running tasks are stopped through the task service, not paused through the stream engine
        // as PauseResumeTaskAsync does.
        foreach (var task in Tasks.Where(task => task.Status == LiveTaskStatus.Running).ToList())
        {
            await App.Services.Tasks.StopTaskAsync(task.Id);
        }

        await ReloadDataAsync();
    }

    private async Task StartTaskAsync(LiveTaskModel? task)
    {
        if (task is null)
        {
            return;
        }

        // Refreshed first so the check below sees the current license or session state, not a
        // stale one.
        RefreshLicenseState();
        if (!IsCurrentAuthorizationValid())
        {
            MessageBox.Show("Account authorization is unavailable. Please log in or check the subscription.", "Authorization unavailable", MessageBoxButton.OK, MessageBoxImage.Warning);
            // A blocked start is recorded on the task as Failed with the same message shown to the
            // user.
            await App.Services.Tasks.SetStatusAsync(task.Id, LiveTaskStatus.Failed, "Account authorization is unavailable. Please log in or check the subscription.");
            await ReloadDataAsync();
            return;
        }

        // Local test tasks are never started; they are set back to Ready.
        if (task.IsLocalTest)
        {
            MessageBox.Show("This is a local test task. Disable local test mode before starting a real stream.", "Local test task", MessageBoxButton.OK, MessageBoxImage.Information);
            await App.Services.Tasks.SetStatusAsync(task.Id, LiveTaskStatus.Ready, "Local test task was not started.");
            await ReloadDataAsync();
            return;
        }

        var result = await App.Services.Tasks.StartTaskAsync(task.Id);
        if (!result.Success)
        {
            MessageBox.Show(result.Message, "Stream start failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Reloads whether the start succeeded or failed, so the task list shows the status the
        // task service stored.
        await ReloadDataAsync();
    }

    /// <summary>
    /// Read on every call, so changing the setting or the environment variable takes effect without
    /// a restart. The variable counts when it is "1" or "true", in any case.
    /// </summary>
    private static bool IsLegacyLicenseGateEnabled()
    {
        var envValue = Environment.GetEnvironmentVariable("TKLC_AUTH_V2_USE_LEGACY_LICENSE");
        return App.Services.Settings.Settings.UseLegacyLicenseGate
            || string.Equals(envValue, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(envValue, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Without the legacy gate, both IsAuthenticated and IsAuthorized must hold; with it, only the
    /// license's IsValid counts.
    /// </summary>
    private static bool IsCurrentAuthorizationValid()
    {
        if (!IsLegacyLicenseGateEnabled())
        {
            return App.Services.AuthSession.CurrentState.IsAuthenticated && App.Services.AuthSession.CurrentState.IsAuthorized;
        }

        return App.Services.License.CurrentState.IsValid;
    }

    /// <summary>
    /// Null or whitespace gives an empty string; anything else is trimmed.
    /// </summary>
    private static string AccountDisplayPart(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    /// <summary>
    /// Precedence: not signed in gives a fixed label; email and username give "E（U）" with
    /// full-width parentheses; then whichever of the two exists; failing both, a label that depends
    /// on IsAuthorized.
    /// </summary>
    private static string FormatCurrentAccountText(AuthState state)
    {
        if (!state.IsAuthenticated)
        {
            return "未登录";
        }

        var email = AccountDisplayPart(state.Email);
        var username = AccountDisplayPart(state.Username);
        if (!string.IsNullOrWhiteSpace(email) && !string.IsNullOrWhiteSpace(username))
        {
            return $"{email}（{username}）";
        }

        if (!string.IsNullOrWhiteSpace(email))
        {
            return email;
        }

        if (!string.IsNullOrWhiteSpace(username))
        {
            return username;
        }

        return state.IsAuthorized ? "已授权" : "已登录";
    }

    private async Task StopTaskAsync(LiveTaskModel? task)
    {
        if (task is null)
        {
            return;
        }

        await App.Services.Tasks.StopTaskAsync(task.Id);
        await ReloadDataAsync();
    }

    /// <summary>
    /// Paused tasks go through StartTaskAsync with all its checks; running tasks are paused by the
    /// stream engine; any other status is only marked Paused in the task store.
    /// </summary>
    private async Task PauseResumeTaskAsync(LiveTaskModel? task)
    {
        if (task is null)
        {
            return;
        }

        if (task.Status == LiveTaskStatus.Paused)
        {
            await StartTaskAsync(task);
        }
        else if (task.Status == LiveTaskStatus.Running)
        {
            await App.Services.StreamEngine.PauseAsync(task);
            await ReloadDataAsync();
        }
        else
        {
            await App.Services.Tasks.SetStatusAsync(task.Id, LiveTaskStatus.Paused, "Task marked paused.");
            await ReloadDataAsync();
        }
    }

    private async Task DeleteTaskAsync(LiveTaskModel? task)
    {
        if (task is null)
        {
            return;
        }

        // Only a running task asks for confirmation, and it is stopped before it is deleted.
        if (task.Status == LiveTaskStatus.Running)
        {
            var confirm = MessageBox.Show("The task is streaming. Stop and delete it?", "Delete task", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            await App.Services.Tasks.StopTaskAsync(task.Id);
        }

        await App.Services.Tasks.DeleteAsync(task.Id);
        // The row is removed locally, with no full reload.
        await UiDispatcher.InvokeAsync(() =>
        {
            Tasks.Remove(task);
            OnPropertyChanged(nameof(QuotaText));
        });
    }

    private async Task SaveRtmpAsync()
    {
        // Built from the edited fields and tagged ManualFallback, so the source text then reads
        // "manual / Manual input".
        var info = new RtmpInfoModel
        {
            AccountId = SelectedAccount?.Id,
            RtmpUrl = RtmpUrl,
            StreamKey = StreamKey,
            RoomId = RoomId,
            SourceMethod = "ManualFallback",
            SourceDetail = "Manual input"
        };
        await App.Services.Rtmp.SaveAsync(info);
        ApplyRtmpInfoText(info);
        if (SelectedAccount is not null)
        {
            SelectedAccount.RtmpInfo = info;
            // Manual saves only tell filled from missing; "stream key fetched" is set only in
            // ApplyStreamKeyResult.
            SelectedAccount.StreamStatus = info.IsFilled ? "stream key filled" : "stream key missing";
        }
    }

    private void ApplyRtmpInfoText(RtmpInfoModel info)
    {
        // SourceMethod "ApiProxy" with detail "d" gives "Source: API / d"; with an empty detail it
        // gives "Source: API".
        RtmpSourceText = $"Source: {FormatSource(info.SourceMethod)}{(string.IsNullOrWhiteSpace(info.SourceDetail) ? string.Empty : $" / {info.SourceDetail}")}";
        // Any UpdatedAt later than DateTimeOffset.MinValue counts as a real time.
        RtmpCompleteText = info.UpdatedAt > DateTimeOffset.MinValue ? $"更新时间：{info.UpdatedAt:MM-dd HH:mm:ss}" : "更新时间：未获取";
    }

    private static string FormatSource(string source)
    {
        // Unknown values, and null, fall through to "not fetched".
        return source switch
        {
            "ApiProxy" => "API",
            "WebViewCapture" => "WebView",
            "ManualFallback" => "manual",
            "DidProvider" => "DID",
            _ => "not fetched"
        };
    }

    private void LoadDiagnostics()
    {
        // The log path is relative to the app's base directory, and the whole file is read on each
        // call.
        var path = Path.Combine(AppContext.BaseDirectory, "logs", "app.log");
        DiagnosticText = File.Exists(path) ? File.ReadAllText(path) : "No diagnostic log.";
    }
}
