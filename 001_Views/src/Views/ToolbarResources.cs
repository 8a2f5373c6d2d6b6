namespace Views
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.CodeDom.Compiler;
    using SQLBackupMaster.Common.Utility;
    using Telerik.Windows.Controls;

    public sealed class ToolbarResources : ResourceDictionary, IComponentConnector, IStyleConnector
    {
        private bool contentLoaded;

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0"), EditorBrowsable(EditorBrowsableState.Never)]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            this.contentLoaded = true;
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0"), EditorBrowsable(EditorBrowsableState.Never)]
        void IStyleConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    ((Border) target).MouseUp += new MouseButtonEventHandler(this.LogSettings_Click);
                    return;

                case 2:
                    ((Hyperlink) target).Click += new RoutedEventHandler(this.LogSettings_Click);
                    return;

                case 3:
                    ((Border) target).MouseUp += new MouseButtonEventHandler(this.Help_Click);
                    return;

                case 4:
                    ((RadListBox) target).SelectionChanged += new SelectionChangedEventHandler(this.DropDownList_SelectionChanged);
                    break;
            }
        }

        [GeneratedCode("PresentationBuildTasks", "4.0.0.0"), DebuggerNonUserCode]
        public void InitializeComponent()
        {
            if (!this.contentLoaded)
            {
                this.contentLoaded = true;
                Uri resourceLocator = new Uri("/SQLBackupMaster;component/resources/resource.backuphistoryitemview.xaml", UriKind.Relative);
                Application.LoadComponent(this, resourceLocator);
            }
        }

        private void LogSettings_Click(object sender, RoutedEventArgs e)
        {
            bool? nullable1;
            nullable1 = new LogSettingsDialog {
                Owner = Application.Current.MainWindow
            }.ShowDialog();
            if (nullable1.GetValueOrDefault() == true && nullable1.HasValue)
            {
                AppContext.GetInstance().OnDialogAccepted();
            }
            else
            {
                AppContext.GetInstance().OnDialogCanceled();
            }
        }

        private void Help_Click(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowContents();
        }

        private void DropDownList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RadListBox val = sender as RadListBox;
            if (val != null)
            {
                RadDropDownButton btn = val.ParentOfType<RadDropDownButton>();
                if (btn != null && btn.IsOpen)
                {
                    btn.IsOpen = false;
                }
            }
            e.Handled = true;
        }
    }
}
