using System.Windows;

namespace PcrStartup
{
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application
    {
    }
}
