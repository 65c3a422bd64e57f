// TEMPORARY until the window's members land (issue 3).
namespace MiroZa { partial class MainWindow : System.Windows.Window { public MainWindow(bool minimized) { throw new System.NotImplementedException("issue 3"); } } }
