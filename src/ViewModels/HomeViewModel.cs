/*
 * Holds what the home screen shows: the player's name, three status flags and the latest launch
 * message. All setters are private, so only the update methods change them. The two commands run
 * work that the owner passes in, so entering a match and repairing BlackSecurity happen outside
 * this class.
 */
namespace PrivoTix.ViewModels;

/// <summary>
/// The home screen's state: the player, the system checks and the latest launch feedback.
/// </summary>
public class HomeViewModel : ViewModelBase
{
    private string _displayName = string.Empty;
    private bool _isLoggedIn;
    private bool _isBlackSecurityInstalled;
    private bool _isBlackSecurityLinked;
    private string _launchFeedback = string.Empty;

    /// <summary>
    /// Both delegates come from the caller; this class only wraps them in AsyncRelayCommand.
    /// </summary>
    public HomeViewModel(Func<Task> enterMatch, Func<Task> repairBlackSecurity)
    {
        EnterMatchCommand = new AsyncRelayCommand(enterMatch);
        RepairCommand = new AsyncRelayCommand(repairBlackSecurity);
    }

    public AsyncRelayCommand EnterMatchCommand { get; }
    public AsyncRelayCommand RepairCommand { get; }

    public string DisplayName
    {
        get => _displayName;
        private set => SetField(ref _displayName, value);
    }

    public bool IsLoggedIn
    {
        get => _isLoggedIn;
        private set => SetField(ref _isLoggedIn, value);
    }

    public bool IsBlackSecurityInstalled
    {
        get => _isBlackSecurityInstalled;
        private set => SetField(ref _isBlackSecurityInstalled, value);
    }

    public bool IsBlackSecurityLinked
    {
        get => _isBlackSecurityLinked;
        private set => SetField(ref _isBlackSecurityLinked, value);
    }

    public string LaunchFeedback
    {
        get => _launchFeedback;
        private set => SetField(ref _launchFeedback, value);
    }

    public void UpdateUser(string displayName) => DisplayName = displayName;

    /// <summary>
    /// Each status refresh sets all three flags together.
    /// </summary>
    public void RefreshSystemStatus(bool loggedIn, bool blackSecurityInstalled, bool blackSecurityLinked)
    {
        IsLoggedIn = loggedIn;
        IsBlackSecurityInstalled = blackSecurityInstalled;
        IsBlackSecurityLinked = blackSecurityLinked;
    }

    public void SetLaunchFeedback(string text) => LaunchFeedback = text;
}
