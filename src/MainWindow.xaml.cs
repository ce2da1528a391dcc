using System.Windows;
using PrivoTix.Services;
using PrivoTix.ViewModels;

namespace PrivoTix
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            // One launcher opens both the browser for sign-in and the blacksecurity:// links.
            var deepLink = new DeepLinkLauncher();
            var viewModel = new MainViewModel(new AuthService(deepLink), new MatchLaunchService(), deepLink, new UpdateViewModel(new UpdateService()));
            DataContext = viewModel;

            // The only start of the update check.
            Loaded += async (_, _) => await viewModel.Update.RunAsync();
        }
    }
}
