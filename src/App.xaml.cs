using System.Windows;

namespace PrivoTix
{
    public partial class App : Application
    {
    }
}
