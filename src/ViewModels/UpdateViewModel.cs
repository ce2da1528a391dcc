using System.Diagnostics;
using PrivoTix.Config;
using PrivoTix.Services;

namespace PrivoTix.ViewModels;

/// <summary>
/// Drives the update screen the player sees while the launcher updates itself.
/// The overlay belongs to the view-model so the download can report progress
/// and a blocked version can stand in without the view holding any state.
/// </summary>
public class UpdateViewModel : ViewModelBase
{
    private readonly UpdateService _service;
    private bool _isDownloading;
    private bool _isBlocked;
    private int _progress;

    public UpdateViewModel(UpdateService service)
    {
        _service = service;
        RetryCommand = new AsyncRelayCommand(RunAsync);
        DownloadCommand = new RelayCommand(_ => OpenDownloadPage());
    }

    public AsyncRelayCommand RetryCommand { get; }
    public RelayCommand DownloadCommand { get; }

    public bool IsDownloading
    {
        get => _isDownloading;
        private set { if (SetField(ref _isDownloading, value)) NotifyOverlay(); }
    }

    public bool IsBlocked
    {
        get => _isBlocked;
        private set { if (SetField(ref _isBlocked, value)) NotifyOverlay(); }
    }

    public int Progress
    {
        get => _progress;
        // Raises only Progress itself; OnProgress raises Detail.
        private set => SetField(ref _progress, value);
    }

    public bool IsOverlayVisible => IsDownloading || IsBlocked;

    /// <summary>
    /// Whether the player has to download a fresh install from the site because
    /// this install cannot replace itself.
    /// </summary>
    public bool CanDownloadManually => !_service.CanSelfUpdate;

    public string Title => IsBlocked ? "ATUALIZAÇÃO OBRIGATÓRIA" : "ATUALIZANDO O LAUNCHER";

    public string Detail
    {
        get
        {
            if (!IsBlocked)
                return $"Baixando a nova versão… {Progress}%";

            if (!_service.CanSelfUpdate)
                return "Esta versão não é mais aceita pelo TALROVEL. Baixe a versão mais recente no site e instale por cima.";

            return "Esta versão não é mais aceita pelo TALROVEL e não foi possível atualizar agora. Verifique sua conexão e tente de novo.";
        }
    }

    public async Task RunAsync()
    {
        // Cleared before retrying so the blocked overlay does not stay up during a new attempt.
        IsBlocked = false;

        // Restarting means the update is being applied; nothing else should run in this process.
        if (await _service.UpdateAsync(OnProgress) == UpdateOutcome.Restarting)
            return;

        // Any other outcome falls back to the server's minimum version; a null minimum never
        // blocks.
        var min = await _service.GetMinVersionAsync();
        IsDownloading = false;
        // The download, if any, has ended here, so the progress overlay drops and only a block
        // keeps it visible.
        IsBlocked = min != null && UpdateService.IsOlderThan(AppConfig.LauncherVersion, min);
    }

    private void OnProgress(int percent)
    {
        // The first progress report is what shows the overlay; nothing sets IsDownloading earlier.
        IsDownloading = true;
        Progress = percent;
        // Detail includes the percentage but Progress changes do not notify it, so it is raised
        // here.
        OnPropertyChanged(nameof(Detail));
    }

    private void OpenDownloadPage()
    {
        try
        {
            Process.Start(new ProcessStartInfo(AppConfig.LauncherDownloadUrl)
            {
                UseShellExecute = true,
            });
        }
        catch
        {
            // Nowhere to send the player — leave the message in place.
        }
    }

    private void NotifyOverlay()
    {
        OnPropertyChanged(nameof(IsOverlayVisible));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Detail));
    }
}
