/*
 * Modal password window whose entered text reaches the private field only when the window closes
 * with an OK result. Otherwise the field keeps its earlier value, which is empty after
 * construction. Opening the window focuses the box and plays the system exclamation sound.
 */
using SQLBackupMaster.Common.Utility;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace Views
{
    public sealed partial class PasswordWindow : System.Windows.Window
{
    /// <summary>
    /// The password.
    /// </summary>
    private string _password;

    public PasswordWindow()
    {
        InitializeComponent();

        SetPassword(string.Empty);
    }

    public string GetPassword()
    {
        return _password;
    }

    public void SetPassword(string password)
    {
        _password = password;
    }

    private void OnClosing(object sender, CancelEventArgs e)
    {
        bool isOK = true;

        // Only an OK close copies the box; a cancel or plain window close leaves the stored
        // password unchanged.
        if (DialogResult == isOK)
        {
            SetPassword(PasswordBox.Password);
        }
    }

    private void OnOK(object sender, RoutedEventArgs e)
    {
        LanguageUtils.IgnoreErrors(() =>
        {
            DialogResult = true;
        });
    }

    private void OnInitialized(object sender, EventArgs e)
    {
        PasswordBox.Focus();
        System.Media.SystemSounds.Exclamation.Play();
    }

    private void OnClickWhatToKnowHyperlink(object sender, RoutedEventArgs e)
    {
        MessageBoxHelper.ShowGenericInfo("BackupRecoveryWindow.NeedServerCredentials", false);
        // Returns focus to the password box after the info message so typing can resume.
        PasswordBox.Focus();
    }
}
}
