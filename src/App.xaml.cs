using System.Windows;

namespace MuServerInstall
{
    public partial class App : Application
    {
    }
}
