// Stand-in for Ookii.Dialogs.Wpf (not the vendor's library): a task dialog drawn as a plain WPF
// window with the members the program calls. It shows the title, main instruction, content (with
// <a href="...">links</a> when EnableHyperlinks is set), footer, verification box and buttons,
// and returns the button that was clicked.
using System;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Ookii.Dialogs.Wpf
{
    public enum ButtonType { Custom, Ok, Yes, No, Cancel, Retry, Close }

    public enum TaskDialogIcon { Custom, None, Warning, Error, Information, Shield }

    public enum TaskDialogButtonStyle { Standard, CommandLinks, CommandLinksNoIcon }

    public class HyperlinkClickedEventArgs : EventArgs
    {
        public HyperlinkClickedEventArgs(string href)
        {
            Href = href;
        }

        public string Href { get; }
    }

    public class TaskDialogButton
    {
        public TaskDialogButton(ButtonType type)
        {
            ButtonType = type;
            // Each standard button is labelled with its English enum name (or "OK") in this stub,
            // unlike Ookii.Dialogs, whose Windows task dialog shows the system's own localized
            // label for each common button.
            Text = type == ButtonType.Ok ? "OK" : type.ToString();
        }

        public TaskDialogButton(string text)
        {
            ButtonType = ButtonType.Custom;
            Text = text;
        }

        public ButtonType ButtonType { get; }

        public string Text { get; set; }
    }

    public class TaskDialog : IDisposable
    {
        public int Width { get; set; }
        public bool CenterParent { get; set; }
        public string WindowTitle { get; set; }
        public string MainInstruction { get; set; }
        public string Content { get; set; }
        public string Footer { get; set; }
        public TaskDialogIcon MainIcon { get; set; }
        public TaskDialogIcon FooterIcon { get; set; }
        public bool EnableHyperlinks { get; set; }
        public string VerificationText { get; set; }
        public bool IsVerificationChecked { get; set; }
        public TaskDialogButtonStyle ButtonStyle { get; set; }
        public Collection<TaskDialogButton> Buttons { get; } = new Collection<TaskDialogButton>();

        public event EventHandler<HyperlinkClickedEventArgs> HyperlinkClicked;

        public TaskDialogButton ShowDialog() => ShowDialog(null);

        public TaskDialogButton ShowDialog(Window owner)
        {
            TaskDialogButton result = null;
            var panel = new StackPanel { Margin = new Thickness(12) };
            var window = new Window
            {
                Title = WindowTitle,
                Content = panel,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = owner != null && CenterParent ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
            };
            if (owner != null)
                window.Owner = owner;
            // Width is in dialog units in the original; about twice that in pixels reads alike.
            if (Width > 0)
                panel.MaxWidth = Width * 2;

            // MainIcon and FooterIcon are stored but never drawn in this stub, unlike
            // Ookii.Dialogs, which shows the chosen icon in the dialog.
            if (!string.IsNullOrEmpty(MainInstruction))
                panel.Children.Add(new TextBlock { Text = MainInstruction, FontSize = 15, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
            if (!string.IsNullOrEmpty(Content))
                panel.Children.Add(CreateText(Content));

            var verification = new CheckBox { Content = VerificationText, IsChecked = IsVerificationChecked, Margin = new Thickness(0, 8, 0, 0) };
            if (!string.IsNullOrEmpty(VerificationText))
                panel.Children.Add(verification);

            var buttons = new StackPanel
            {
                Orientation = ButtonStyle == TaskDialogButtonStyle.Standard ? Orientation.Horizontal : Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };
            foreach (var taskButton in Buttons)
            {
                var button = new Button { Content = taskButton.Text, MinWidth = 75, Margin = new Thickness(4, 0, 0, 4), IsCancel = taskButton.ButtonType == ButtonType.Cancel || taskButton.ButtonType == ButtonType.Close };
                button.Click += (s, e) => { result = taskButton; window.Close(); };
                buttons.Children.Add(button);
            }
            panel.Children.Add(buttons);

            if (!string.IsNullOrEmpty(Footer))
                panel.Children.Add(CreateText(Footer));

            window.ShowDialog();
            IsVerificationChecked = verification.IsChecked == true;
            return result;
        }

        private TextBlock CreateText(string text)
        {
            var block = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
            if (!EnableHyperlinks)
            {
                block.Text = text;
                return block;
            }

            int position = 0;
            foreach (Match link in Regex.Matches(text, "<a\\s+href=\"([^\"]*)\"\\s*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                block.Inlines.Add(new Run(text.Substring(position, link.Index - position)));
                var hyperlink = new Hyperlink(new Run(link.Groups[2].Value));
                string href = link.Groups[1].Value;
                hyperlink.Click += (s, e) => HyperlinkClicked?.Invoke(this, new HyperlinkClickedEventArgs(href));
                block.Inlines.Add(hyperlink);
                position = link.Index + link.Length;
            }
            block.Inlines.Add(new Run(text.Substring(position)));
            return block;
        }

        public void Dispose()
        {
        }
    }
}
