// Stand-in (stubs/PresentationFramework): the type only, so that IDestinationPlugin.Configure(..., Window)
// resolves under Mono. A window is never shown by the service.
namespace System.Windows
{
    public class Window
    {
    }
}
