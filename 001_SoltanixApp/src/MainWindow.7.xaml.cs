using System.Windows;

namespace Soltanix.App;

public partial class MainWindow : Window
{
}
