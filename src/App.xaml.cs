using System.Windows;

namespace ScreenLink
{
    public partial class App : global::System.Windows.Application
    {
    }
}
