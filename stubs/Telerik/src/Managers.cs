// Stand-in for Telerik UI for WPF (not the vendor's library): the global switches the program
// sets at start. The stand-in controls have no automation peers, touch handling or animations of
// their own, so the switches are only kept.
namespace Telerik.Windows.Automation.Peers
{
    public enum AutomationMode { Disabled, Basic, Advanced }

    public static class AutomationManager
    {
        public static AutomationMode AutomationMode { get; set; } = AutomationMode.Advanced;
    }
}

namespace Telerik.Windows.Input.Touch
{
    public static class TouchManager
    {
        public static bool IsTouchEnabled { get; set; } = true;
    }
}

namespace Telerik.Windows.Controls.Animation
{
    public static class AnimationManager
    {
        public static bool IsGlobalAnimationEnabled { get; set; } = true;
    }
}
