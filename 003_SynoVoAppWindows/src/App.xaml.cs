using System.Windows;

namespace SynoVo.App.Windows;

public partial class App : Application
{
}
