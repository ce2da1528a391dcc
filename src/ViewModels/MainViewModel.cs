/*
 * Runs the launcher's main screen: login through the auth service, linking the BlackSecurity
 * account, and entering matches through an anticheat deep link. After login a background heartbeat
 * loop reports whether the anticheat is installed and running, and gets back the active match, the
 * hold state and the next interval. A newly reported match is entered automatically once. Entering
 * asks the backend for a deep link, opens it, then polls until the anticheat is ready. Match state
 * lives in shared fields that logout clears. Every change ends in RaiseAll, which re-notifies all
 * derived properties and command states.
 */
using System.Linq;
using System.Threading;
using PrivoTix.Config;
using PrivoTix.Models;
using PrivoTix.Services;

namespace PrivoTix.ViewModels;

public class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Protocol key name used both to detect the install and to find the running client process.
    /// </summary>
    private const string BlackSecurityScheme = "blacksecurity";
    /// <summary>
    /// Interval used until the backend returns a positive IntervalSeconds.
    /// </summary>
    private const int FallbackHeartbeatSeconds = 30;
    /// <summary>
    /// Together with the delay below, readiness is polled for at most 90 × 2000 ms = 180 seconds
    /// before the entry counts as failed.
    /// </summary>
    private const int AnticheatPollAttempts = 90;
    private const int AnticheatPollDelayMs = 2_000;

    private readonly IAuthService _auth;
    private readonly IMatchLaunchService _matchLaunch;
    private readonly IDeepLinkLauncher _deepLink;

    /// <summary>
    /// Cancel source of the current heartbeat loop; null while logged out. Each StartHeartbeat
    /// replaces it.
    /// </summary>
    private CancellationTokenSource? _heartbeatStop;

    // The match the launcher already acted on this session. Stops it from
    // re-opening anticheat for the same match every heartbeat.
    private string? _autoEnteredMatchId;

    // The match the backend reports as the user's active one. Changes here are
    // what drive keep-open and auto-entry.
    private string? _activeMatchId;

    // What the player is doing outside a match, while still on the launcher.
    private string? _launcherHold;

    /// <summary>
    /// True only while EnterMatchAsync runs, so the button reads ENTRAR… in the meantime.
    /// </summary>
    private bool _isEntering;
    /// <summary>
    /// Set by any failed entry so the button stays enabled as a retry. It is cleared when an entry
    /// starts and when a new match arrives.
    /// </summary>
    private bool _entryFailed;

    private bool _isBusy;
    private UserSession? _user;
    private string? _accessToken;
    private string _linkCode = string.Empty;
    private string _launchFeedback = string.Empty;
    private string _loginError = string.Empty;
    private bool _blackSecurityInstalled;
    private bool _blackSecurityLinked;
    private bool _downloadOpened;

    public MainViewModel(
        IAuthService auth,
        IMatchLaunchService matchLaunch,
        IDeepLinkLauncher deepLink,
        UpdateViewModel update)
    {
        Update = update;
        _auth = auth;
        _matchLaunch = matchLaunch;
        _deepLink = deepLink;

        // These predicates are re-read only when RaiseAll calls RaiseCanExecuteChanged, so any
        // state they depend on must be changed through a setter that ends in RaiseAll.
        LoginCommand = new AsyncRelayCommand(LoginAsync, () => !IsBusy);
        LogoutCommand = new AsyncRelayCommand(LogoutAsync, () => IsLoggedIn && !IsBusy);
        EnterMatchCommand = new AsyncRelayCommand(EnterMatchAsync, () => IsLoggedIn && !IsBusy && CanEnter);
        // The LinkCode setter uppercases its input, so " ab12cd34 " is stored as " AB12CD34 ".
        // Trimmed, that is 8 characters, which enables the command.
        LinkCommand = new AsyncRelayCommand(LinkAsync, () => IsLoggedIn && !IsBusy && LinkCode.Trim().Length == 8);

        // Home's buttons call these same methods, so entry and repair behave the same from either
        // screen.
        Home = new HomeViewModel(EnterMatchAsync, RepairBlackSecurityAsync);

        // Home must be assigned before this call, because RefreshBlackSecurityStatus passes the
        // status on to it.
        RefreshBlackSecurityStatus();
    }

    public bool IsBusy
    {
        get => _isBusy;
        // RaiseAll runs only when SetField reports a change, so setting the same value again
        // raises nothing.
        private set { if (SetField(ref _isBusy, value)) RaiseAll(); }
    }

    public UserSession? User
    {
        get => _user;
        private set { if (SetField(ref _user, value)) RaiseAll(); }
    }

    public string LaunchFeedback
    {
        get => _launchFeedback;
        private set { if (SetField(ref _launchFeedback, value)) RaiseAll(); }
    }

    public string LoginError
    {
        get => _loginError;
        private set { if (SetField(ref _loginError, value)) RaiseAll(); }
    }

    public bool IsBlackSecurityInstalled
    {
        get => _blackSecurityInstalled;
        private set { if (SetField(ref _blackSecurityInstalled, value)) RaiseAll(); }
    }

    public bool IsBlackSecurityLinked
    {
        get => _blackSecurityLinked;
        private set { if (SetField(ref _blackSecurityLinked, value)) RaiseAll(); }
    }

    public string LinkCode
    {
        get => _linkCode;
        // Null is stored as an empty string, so the Trim in the link predicate never sees null.
        set { if (SetField(ref _linkCode, (value ?? string.Empty).ToUpperInvariant())) RaiseAll(); }
    }

    // The org slug to link against; surfaced in the UI so the user knows which
    // org this will connect them to.
    public string OrgSlug => AppConfig.BlackSecurityOrgSlug;

    // What the player is currently doing, in priority order. Null when there is
    // nothing to protect — the player is free to close the launcher.
    private string? HoldState => _launcherHold ?? (_activeMatchId != null ? "MATCH" : null);

    /// <summary>
    /// A hold from the backend outranks an active match. An active match with no hold still counts
    /// as "MATCH". A logged-out player is never held.
    /// </summary>
    public bool MustKeepLauncherOpen => IsLoggedIn && HoldState != null;

    /// <summary>
    /// Any hold value not listed, "MATCH" included, falls back to the match wording.
    /// </summary>
    public string KeepOpenTitle => HoldState switch
    {
        "QUEUE" => "BUSCANDO PARTIDA",
        "RESULT" => "RESULTADO PENDENTE",
        "TELA" => "TELAGEM EM ANDAMENTO",
        _ => "PARTIDA EM ANDAMENTO",
    };

    public string KeepOpenDetail => HoldState switch
    {
        "QUEUE" => "Não feche o launcher da TALROVEL enquanto estiver na fila. Ele precisa estar aberto quando a partida for encontrada.",
        "RESULT" => "Não feche o launcher da TALROVEL até o resultado da partida sair.",
        "TELA" => "Não feche o launcher da TALROVEL até a telagem terminar.",
        _ => "Não feche o launcher da TALROVEL até o fim da partida.",
    };

    public bool IsLoggedIn => User != null;
    public bool IsLoggedOut => User == null;
    public bool HasLaunchFeedback => !string.IsNullOrEmpty(_launchFeedback);
    public bool HasLoginError => !string.IsNullOrEmpty(_loginError);

    public HomeViewModel Home { get; }
    public UpdateViewModel Update { get; }

    public string VersionText => "v" + AppConfig.LauncherVersion;

    public string AuthFooterText => IsLoggedIn
        ? $"{User!.DisplayName} · {User.DiscordTag}"
        : "não autenticado";

    public string LoginButtonText => IsBusy && IsLoggedOut ? "Entrando…" : "Entrar com Discord";

    /// <summary>
    /// True for an active match the launcher has not acted on yet. With no active match, both this
    /// and the next flag are false.
    /// </summary>
    private bool HasMatchToEnter => _activeMatchId != null && _activeMatchId != _autoEnteredMatchId;

    /// <summary>
    /// True once the active match is the one already entered, which lets the player reopen the
    /// anticheat.
    /// </summary>
    private bool HasEnteredMatch => _activeMatchId != null && _activeMatchId == _autoEnteredMatchId;

    // Without the anticheat the primary action is installing it, so the button
    // stays available; once it is installed there is nothing to click ahead of a
    // match, so the button waits until there is one.
    private bool CanEnter => !IsBlackSecurityInstalled || _entryFailed || HasMatchToEnter || HasEnteredMatch;

    // Reflects what pressing Enter would actually do right now, so the player is
    // never shown a promise that will not be delivered.
    public string EnterButtonText
    {
        get
        {
            // The checks run in priority order. For example, a failed entry on a new match shows
            // TENTAR NOVAMENTE, not ENTRAR NA PARTIDA, because the failure is checked first.
            if (!IsBlackSecurityInstalled)
                return "INSTALAR BLACKSECURITY";

            if (_isEntering)
                return "ENTRANDO…";

            if (_entryFailed)
                return "TENTAR NOVAMENTE";

            if (HasMatchToEnter)
                return "ENTRAR NA PARTIDA";

            if (HasEnteredMatch)
                return "REABRIR ANTICHEAT";

            return "AGUARDANDO PARTIDA";
        }
    }

    public string DashboardSubtitle => IsBlackSecurityInstalled
        ? "O anticheat BlackSecurity é verificado automaticamente ao entrar."
        : "BlackSecurity não detectado — instale o anticheat para entrar nas partidas.";

    /// <summary>
    /// Re-reads the install state from the registry on every call. Home then gets the current
    /// login, install and link flags.
    /// </summary>
    public void RefreshBlackSecurityStatus()
    {
        IsBlackSecurityInstalled = _deepLink.IsProtocolAvailable(BlackSecurityScheme);
        Home.RefreshSystemStatus(IsLoggedIn, IsBlackSecurityInstalled, IsBlackSecurityLinked);
    }

    private async Task RefreshLinkStatusAsync()
    {
        // Without a token there is no one to ask, so the account is treated as unlinked.
        if (_accessToken == null)
        {
            IsBlackSecurityLinked = false;
            return;
        }

        try
        {
            var me = await _matchLaunch.GetMeAsync(_accessToken);
            IsBlackSecurityLinked = me.Linked;
        }
        catch
        {
            // Can't tell — assume not linked so the player gets a chance to link.
            IsBlackSecurityLinked = false;
        }

        // Runs after both the success and the failure path, so Home always gets the fresh linked
        // state.
        RefreshBlackSecurityStatus();
    }

    private async Task LinkAsync()
    {
        if (_accessToken is null) return;

        IsBusy = true;

        try
        {
            // The code is only cleared after this call succeeds. A failed attempt leaves it in the
            // box for a retry.
            await _matchLaunch.LinkBlackSecurityAsync(_accessToken, LinkCode.Trim());
            LinkCode = string.Empty;
            IsBlackSecurityLinked = true;
            LaunchFeedback = "Conta vinculada ao BlackSecurity.";
        }
        catch (LauncherApiException ex)
        {
            LaunchFeedback = ex.Message;
        }
        catch
        {
            LaunchFeedback = "Não foi possível vincular agora. Tente novamente.";
        }
        finally
        {
            // Pushes whichever message the try or catch left behind, success or error.
            Home.SetLaunchFeedback(LaunchFeedback);
            RefreshBlackSecurityStatus();
            IsBusy = false;
        }
    }

    // ---------- Auth ----------

    public AsyncRelayCommand LoginCommand { get; }
    public AsyncRelayCommand LogoutCommand { get; }
    public AsyncRelayCommand EnterMatchCommand { get; }
    public AsyncRelayCommand LinkCommand { get; }

    private async Task LoginAsync()
    {
        IsBusy = true;
        LoginError = string.Empty;

        try
        {
            var result = await _auth.LoginAsync();
            // The token must be set before StartHeartbeat. The loop reads it right away and stops
            // if it is null.
            _accessToken = result.AccessToken;
            User = result.User;
            Home.UpdateUser(result.User.DisplayName);
            StartHeartbeat();
            // This call catches its own errors, so a failed link check never turns into a
            // LoginError.
            await RefreshLinkStatusAsync();
        }
        catch
        {
            LoginError = "Não foi possível entrar. Verifique sua conexão e tente novamente.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private Task LogoutAsync()
    {
        // Cancelling first makes a heartbeat reply still in flight stop the loop instead of
        // restoring the match fields cleared below.
        StopHeartbeat();
        _autoEnteredMatchId = null;
        _activeMatchId = null;
        _launcherHold = null;
        _entryFailed = false;
        User = null;
        _accessToken = null;
        IsBlackSecurityLinked = false;
        LaunchFeedback = string.Empty;
        Home.SetLaunchFeedback(string.Empty);
        RefreshBlackSecurityStatus();
        return Task.CompletedTask;
    }

    private void StartHeartbeat()
    {
        // Guarantees a single loop: any earlier one is cancelled before the new one starts.
        StopHeartbeat();
        var cts = new CancellationTokenSource();
        _heartbeatStop = cts;
        // Fire-and-forget. The loop catches its request errors itself and leaves on cancellation.
        _ = HeartbeatLoopAsync(cts.Token);
    }

    private void StopHeartbeat()
    {
        _heartbeatStop?.Cancel();
        _heartbeatStop?.Dispose();
        _heartbeatStop = null;
    }

    // Enters the match the backend just reported, once. Driven by the heartbeat.
    // Never opens anticheat on its own for a match we have already acted on
    // this session.
    private async Task MaybeAutoEnterAsync(string? activeMatchId)
    {
        // A busy launcher skips without recording the match, so the next heartbeat tries again
        // once the current operation ends.
        if (activeMatchId == null || activeMatchId == _autoEnteredMatchId || IsBusy)
            return;

        // The match is recorded before entering, so a failed entry is never retried automatically,
        // only through the button.
        _autoEnteredMatchId = activeMatchId;

        if (!IsBlackSecurityInstalled)
        {
            LaunchFeedback = "Sua partida começou, mas o BlackSecurity não foi detectado. Instale o anticheat para entrar.";
            Home.SetLaunchFeedback(LaunchFeedback);
            return;
        }

        // Opportunistic: if this fails, the manual ENTRAR button is still there.
        await EnterMatchAsync();
    }

    private async Task HeartbeatLoopAsync(CancellationToken stop)
    {
        var interval = TimeSpan.FromSeconds(FallbackHeartbeatSeconds);

        // The loop also ends when the token becomes null, which lets logout stop it even between
        // cancellations.
        while (!stop.IsCancellationRequested)
        {
            var token = _accessToken;
            if (token == null) break;

            // Read at send time so the report reflects the anticheat's current state.
            var checklist = new LauncherChecklist(
                AnticheatInstalled: _deepLink.IsProtocolAvailable(BlackSecurityScheme),
                AnticheatClientOpen: _deepLink.IsProtocolRunning(BlackSecurityScheme));

            try
            {
                // Reports the match the launcher has already acted on, alongside the anticheat
                // checklist.
                var hb = await _matchLaunch.SendHeartbeatAsync(token, _autoEnteredMatchId, checklist);
                // A logout while the request was out ends the loop before its answer restores match
                // state.
                if (stop.IsCancellationRequested) break;
                // A zero or negative interval keeps the previous value. For example, 0 leaves the
                // loop on 30 seconds.
                if (hb.IntervalSeconds > 0)
                    interval = TimeSpan.FromSeconds(hb.IntervalSeconds);

                _launcherHold = hb.LauncherHold;
                SetActiveMatch(hb.ActiveMatchId);
                RaiseAll();

                // Not awaited, so an entry that waits up to 180 seconds for the anticheat does not
                // hold up the next heartbeat.
                _ = MaybeAutoEnterAsync(hb.ActiveMatchId);
            }
            catch
            {
                // Keep the last known interval and try again on the next tick.
            }

            // Cancellation during the wait ends the loop right away instead of after a full
            // interval.
            try { await Task.Delay(interval, stop); } catch (OperationCanceledException) { break; }
        }
    }

    private Task RepairBlackSecurityAsync()
    {
        // Repair does the same thing as the install path: it opens or repeats the download
        // instructions.
        OpenInstallDownloads();
        return Task.CompletedTask;
    }

    private void SetActiveMatch(string? matchId)
    {
        // An unchanged match is a no-op, so a heartbeat that repeats the same id does not clear
        // _entryFailed.
        if (_activeMatchId == matchId)
            return;

        _activeMatchId = matchId;

        // A fresh deep-link target means the next ENTRAR press may succeed again.
        if (matchId != null && matchId != _autoEnteredMatchId)
            _entryFailed = false;

        RaiseAll();
    }

    private async Task EnterMatchAsync()
    {
        // Without a token there is no session to enter with, so the call does nothing.
        if (_accessToken == null) return;

        IsBusy = true;
        _isEntering = true;
        _entryFailed = false;
        LaunchFeedback = string.Empty;

        try
        {
            // The install is re-checked on every press, so an install finished since the last
            // check is seen. If it is still missing, the button acts as the installer.
            RefreshBlackSecurityStatus();
            if (!IsBlackSecurityInstalled)
            {
                OpenInstallDownloads();
                return;
            }

            // Errors from the backend, including a LauncherApiException, go to the outer catch
            // blocks.
            var launch = await _matchLaunch.RequestEnterMatchAsync(_accessToken);

            try
            {
                // A failure to open is caught here, so the player gets an "open the anticheat"
                // message rather than a server one.
                _deepLink.Open(launch.DeepLink);
                // Recorded like an auto-entry, so the next heartbeat does not enter this match again.
                _autoEnteredMatchId = _activeMatchId;
                LaunchFeedback = "Abrindo o BlackSecurity…";
                Home.SetLaunchFeedback(LaunchFeedback);
            }
            catch
            {
                _entryFailed = true;
                LaunchFeedback = "Não foi possível abrir o BlackSecurity. Verifique se o anticheat está instalado e tente novamente.";
                Home.SetLaunchFeedback(LaunchFeedback);
                return;
            }

            // IsBusy stays true for the whole wait, which keeps the other commands and auto-entry
            // disabled.
            await WaitForAnticheatAsync();
        }
        catch (LauncherApiException ex)
        {
            // NOT_LINKED clears the linked flag so the UI leads the player back to linking.
            if (ex.Code == "NOT_LINKED")
            {
                IsBlackSecurityLinked = false;
                RefreshBlackSecurityStatus();
            }
            _entryFailed = true;
            LaunchFeedback = ex.Message;
            Home.SetLaunchFeedback(LaunchFeedback);
        }
        catch
        {
            _entryFailed = true;
            LaunchFeedback = "Não foi possível falar com o servidor do TALROVEL. Tente novamente.";
            Home.SetLaunchFeedback(LaunchFeedback);
        }
        finally
        {
            _isEntering = false;
            IsBusy = false;
        }
    }

    private async Task WaitForAnticheatAsync()
    {
        // Each attempt waits before it polls, so the first check comes after 2 seconds. If the
        // anticheat is ready on the third poll, success shows after about 6 seconds.
        for (var attempt = 0; attempt < AnticheatPollAttempts; attempt++)
        {
            await Task.Delay(AnticheatPollDelayMs);

            try
            {
                var status = await _matchLaunch.GetAcStatusAsync(_accessToken!);
                if (status.AcReady)
                {
                    LaunchFeedback = "Anticheat ativo. Pode entrar na partida.";
                    Home.SetLaunchFeedback(LaunchFeedback);
                    return;
                }
            }
            catch (LauncherApiException) { }

            LaunchFeedback = "Aguardando o anticheat ficar pronto…";
            Home.SetLaunchFeedback(LaunchFeedback);
        }

        // Reached only after every attempt in the 180 seconds came back not ready.
        _entryFailed = true;
        LaunchFeedback = "O anticheat não ficou pronto. Abra o BlackSecurity e tente de novo.";
        Home.SetLaunchFeedback(LaunchFeedback);
    }

    private void OpenInstallDownloads()
    {
        var url = AppConfig.BlackSecurityDownloadUrl;

        // A second press means the first attempt did not get it installed — repeat
        // the instruction instead of staying silent (the button looked broken).
        if (_downloadOpened)
        {
            LaunchFeedback = "Instale o BlackSecurity e abra o client uma vez para liberar a entrada: " + url;
            Home.SetLaunchFeedback(LaunchFeedback);
            return;
        }

        try
        {
            _deepLink.Open(url);
            _downloadOpened = true;
            LaunchFeedback = "Baixando o BlackSecurity… Extraia o arquivo, execute e abra o client uma vez." + ExtractHint(url) + " Depois volte aqui e clique em ENTRAR.";
            Home.SetLaunchFeedback(LaunchFeedback);
        }
        catch
        {
            LaunchFeedback = "Baixe o BlackSecurity em " + url + ", extraia o arquivo e abra o client uma vez." + ExtractHint(url);
            Home.SetLaunchFeedback(LaunchFeedback);
        }
    }

    /// <summary>
    /// The match is case-insensitive, so ".RAR" also gets the hint. Any other URL adds nothing.
    /// </summary>
    private static string ExtractHint(string url) =>
        url.EndsWith(".rar", StringComparison.OrdinalIgnoreCase)
            ? " Se o Windows não abrir o arquivo .rar, use o WinRAR ou o 7-Zip."
            : string.Empty;

    /// <summary>
    /// Raises every derived property and every command's CanExecute, whichever field changed, so
    /// nothing can fall out of step.
    /// </summary>
    private void RaiseAll()
    {
        OnPropertyChanged(nameof(IsLoggedIn));
        OnPropertyChanged(nameof(IsLoggedOut));
        OnPropertyChanged(nameof(IsBlackSecurityInstalled));
        OnPropertyChanged(nameof(IsBlackSecurityLinked));
        OnPropertyChanged(nameof(LinkCode));
        OnPropertyChanged(nameof(HasLaunchFeedback));
        OnPropertyChanged(nameof(HasLoginError));
        OnPropertyChanged(nameof(AuthFooterText));
        OnPropertyChanged(nameof(LoginButtonText));
        OnPropertyChanged(nameof(EnterButtonText));
        OnPropertyChanged(nameof(MustKeepLauncherOpen));
        OnPropertyChanged(nameof(KeepOpenTitle));
        OnPropertyChanged(nameof(KeepOpenDetail));
        OnPropertyChanged(nameof(DashboardSubtitle));
        LoginCommand.RaiseCanExecuteChanged();
        LogoutCommand.RaiseCanExecuteChanged();
        EnterMatchCommand.RaiseCanExecuteChanged();
        LinkCommand.RaiseCanExecuteChanged();
    }
}
