/// <summary>
/// Lookup of the plugin's hidden strings (AuthHelper's client id, secret and token setting). It
/// decodes nothing: the id comes back unchanged, as text (README says what this leaves broken).
/// </summary>
internal static class StringLookup
{
    public static string bi(int id)
    {
        return id.ToString();
    }
}
