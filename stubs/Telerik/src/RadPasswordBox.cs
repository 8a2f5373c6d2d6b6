// Stand-in for Telerik UI for WPF (not the vendor's library): WPF's PasswordBox is sealed, so this
// control shows one and hands its Password through.
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    public class RadPasswordBox : ContentControl
    {
        private readonly PasswordBox passwordBox = new PasswordBox();

        public RadPasswordBox()
        {
            Content = passwordBox;
            IsTabStop = false;
        }

        public string Password
        {
            get => passwordBox.Password;
            set => passwordBox.Password = value;
        }
    }
}
