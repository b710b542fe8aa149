/*
 * Main window code-behind: it loads its XAML and opens a button's context menu above that button
 * when the options button is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GaltaNix.Client.ViewModels;

namespace GaltaNix.Client.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    // Optionen-Menue: oeffnet das ContextMenu des geklickten Buttons oberhalb
    // des Buttons.
    private void OpenOptionsMenu(object sender, RoutedEventArgs e)
    {
        // The handler must be wired only to Buttons that have a ContextMenu; otherwise the cast or
        // the ContextMenu access throws.
        var button = (Button)sender;
        // Top placement is measured from PlacementTarget, so the target is set before the menu
        // opens.
        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.Placement = PlacementMode.Top;
        button.ContextMenu.IsOpen = true;
    }
}
