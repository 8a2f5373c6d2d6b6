/*
 * Switches the navigation content between a general page and a destinations view, both created
 * once and reused. A named view command from the messenger selects the destinations entry. The
 * registration is removed when the hosting main window closes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Messaging;
using SQLBackupMaster.Common.UI.Messages;
using Telerik.Windows.Controls;

namespace Views;

public sealed partial class SettingsView
{
    /// <summary>
    /// Both pages are constructed with this view, so switching back and forth shows the same
    /// instances.
    /// </summary>
    private readonly dje_z33GRWP2CWELNF236LHR9TACUSS4A_ejd _destinationsView = new dje_z33GRWP2CWELNF236LHR9TACUSS4A_ejd();
    private readonly FirstPage _generalView = new FirstPage();

    public SettingsView()
    {
        InitializeComponent();
        WeakReferenceMessenger.Default.Register<ViewCommandMessage>(
            this, OnViewCommandMessage);
    }

    private void OnViewCommandMessage(object recipient, ViewCommandMessage message)
    {
        if (message.CommandName ==
            TextTable.Lookup(-1222834164))
        {
            NavigationView.SelectedIndex = 1;
        }
    }

    private void NavigationView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Index 0 maps to the general page and 1 to the destinations view; any other index throws.
        NavigationView.Content = NavigationView.SelectedIndex switch
        {
            0 => _generalView,
            1 => _destinationsView,
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // The Closing hook is attached only when the host window is a MainWindow.
        if (Window.GetWindow(this) is MainWindow view)
        {
            view.Closing += OnClosing;
        }
    }

    private void OnClosing(object sender, CancelEventArgs e)
    {
        WeakReferenceMessenger.Default.UnregisterAll(this);
    }
}
