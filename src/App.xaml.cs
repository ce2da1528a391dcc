using System.Windows;
using Velopack;

namespace PrivoTix
{
    public partial class App : Application
    {
        public App()
        {
            // Velopack's install and update hooks run before anything else, and it refuses to
            // update until this has run.
            VelopackApp.Build().Run();
        }
    }
}
