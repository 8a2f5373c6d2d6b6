/// <summary>
///   A strongly-typed resource class, for looking up localized strings, etc.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
internal sealed class ResourceStrings {
    
    private static global::System.Resources.ResourceManager resourceMan;
    
    private static global::System.Globalization.CultureInfo resourceCulture;
    
    internal ResourceStrings() {
    }
    
    /// <summary>
    ///   Returns the cached ResourceManager instance used by this class.
    /// </summary>
    internal static global::System.Resources.ResourceManager GetResourceManager() {
        if (resourceMan == null) {
            resourceMan = new global::System.Resources.ResourceManager("SQLBackupMaster.Client.Properties.Resources", typeof(ResourceStrings).Assembly);
        }
        return resourceMan;
    }
    
    /// <summary>
    ///   Returns the culture used for all resource lookups using this strongly typed resource class.
    /// </summary>
    internal static global::System.Globalization.CultureInfo GetResourceCulture() {
        return resourceCulture;
    }
    
    /// <summary>
    ///   Overrides the current thread's CurrentUICulture property for all
    ///   resource lookups using this strongly typed resource class.
    /// </summary>
    internal static void SetResourceCulture(global::System.Globalization.CultureInfo culture) {
        resourceCulture = culture;
    }
    
    /// <summary>
    ///   Looks up a localized string similar to All Events.
    /// </summary>
    internal static string MsgAllEvents() {
        return GetResourceManager().GetString("msgAllEvents", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Are you sure you want to delete &apos;{0}&apos;?.
    /// </summary>
    internal static string MsgDeleteListItemPrompt() {
        return GetResourceManager().GetString("msgDeleteListItemPrompt", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Are you sure you want to run the &apos;{0}&apos; plug-in?{1}{2}{3}.
    /// </summary>
    internal static string MsgRunPluginPrompt() {
        return GetResourceManager().GetString("msgRunPluginPrompt", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Are you sure you want to run the &apos;{0}&apos; plug-in?{1}{2}{3}{4}.
    /// </summary>
    internal static string MsgRunPluginPromptWithDatabase() {
        return GetResourceManager().GetString("msgRunPluginPromptWithDatabase", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to View Log - [{0:N0} Log Entries].
    /// </summary>
    internal static string MsgTitleLogView() {
        return GetResourceManager().GetString("msgTitleLogView", resourceCulture);
    }
}
