/*
 * Code-behind for the main window that only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace LorlaVio;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
