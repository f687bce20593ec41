using System.Windows;
using System.Windows.Controls;
using KatipBrowser.ViewModels;

namespace KatipBrowser.Views;

/// <summary>
/// Giriş ekranı. PasswordBox bağlanamadığı için şifre burada görünüm modeline aktarılır.
/// </summary>
public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            if (DataContext is LoginViewModel vm) PasswordBox.Password = vm.Password;
        };
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm) vm.Password = PasswordBox.Password;
    }
}
