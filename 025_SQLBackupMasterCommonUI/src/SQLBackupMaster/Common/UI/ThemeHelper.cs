using System.Windows.Media;

namespace SQLBackupMaster.Common.UI
{
    /// <summary>
    /// The colours the views pick by theme. The program draws with the system's light colours and
    /// has no dark theme.
    /// </summary>
    public sealed class ThemeHelper
    {
        public static ThemeHelper Instance { get; } = new ThemeHelper();

        public bool IsDark => false;

        public Brush DarkAccentBrush => Brushes.SteelBlue;

        public Brush LightAccentBrush => Brushes.LightSkyBlue;

        public Brush DarkValidationBrush => Brushes.Firebrick;

        public Brush LightValidationBrush => Brushes.LightCoral;

        /// <summary>
        /// The foreground of text placed in a dialog's content.
        /// </summary>
        public Brush MarkerBrush => IsDark ? Brushes.White : Brushes.Black;
    }
}
