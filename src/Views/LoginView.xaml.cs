/*
 * Code-behind for the sign-in view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace GaltaNix.Client.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }
}
