// Stand-in for the maker's WPF library (PELLADOR.Wpf.Library), which is not in this repository: only the base window that MainWindow derives from.
using System.Windows;

namespace PELLADOR.Wpf.Library.Wpf;

/// <summary>Base window of PELLADOR programs; the stand-in adds nothing to <see cref="Window"/>.</summary>
public class PELLADORBaseWindow : Window
{
}
