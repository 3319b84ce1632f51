/*
 * Login form that turns button clicks into events for a host and lets the host fill fields, toggle
 * hint panels and show status. Only the submit button carries form data, passed through
 * LoginRequested; the other buttons raise parameterless events.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Arena.Launcher.App.Views;

public partial class LoginView : UserControl
{
    /// <summary>
    /// Arguments are the trimmed user name, the password as typed, and whether remember is checked.
    /// </summary>
    public event Action<string, string, bool>? LoginRequested;
    public event Action? ForgotRequested;
    public event Action? CreateAccountRequested;
    public event Action? AccountPageRequested;

    public LoginView()
    {
        InitializeComponent();
        SubmitButton.Click += (_, _) => Submit();
        ForgotButton.Click += (_, _) => ForgotRequested?.Invoke();
        CreateAccountButton.Click += (_, _) => CreateAccountRequested?.Invoke();
        PasswordChangeButton.Click += (_, _) => AccountPageRequested?.Invoke();
    }

    /// <summary>
    /// Password defaults to empty and remember to checked.
    /// </summary>
    public void Fill(string userName, string password = "", bool rememberChecked = true)
    {
        UserName.Text = userName;
        Password.Text = password;
        Remember.IsChecked = rememberChecked;
    }

    // Sunucu çözümlenemiyorken ipucunu gösterir.
    public void SetUnreachable(bool unreachable) => UnreachableHint.IsVisible = unreachable;

    // Test erişimi: sunucu yokken ipucu gösterilmeli.
    public bool UnreachableShown => UnreachableHint.IsVisible;

    // Sunucu şifre değişimi istediyse paneli gösterir; paneldeki düğme
    // site Hesabım sayfasına yönlendirir.
    public void SetPasswordChangeRequired(bool required) => PasswordChangePanel.IsVisible = required;

    public bool PasswordChangeShown => PasswordChangePanel.IsVisible;

    /// <summary>
    /// Busy shows muted, Error warning, and any other kind success. The submit button is disabled
    /// only while busy is true, so a later call with busy false enables it again.
    /// </summary>
    public void SetStatus(string text, StatusKind kind = StatusKind.Error, bool busy = false)
    {
        Status.Text = text;
        Status.Foreground = kind switch
        {
            StatusKind.Busy => Palette.Muted,
            StatusKind.Error => Palette.Warning,
            _ => Palette.Success,
        };
        SubmitButton.IsEnabled = !busy;
    }

    /// <summary>
    /// Null text is returned as an empty string.
    /// </summary>
    internal static string Value(TextBox box) => box.Text ?? string.Empty;

    /// <summary>
    /// A null IsChecked counts as not remembered.
    /// </summary>
    private void Submit() =>
        LoginRequested?.Invoke(Value(UserName).Trim(), Value(Password), Remember.IsChecked == true);
}
