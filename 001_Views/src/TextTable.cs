/// <summary>
/// Lookup of the program's hidden strings. It decodes nothing: the id comes back unchanged, as
/// text (README names the jobs this leaves broken).
/// </summary>
internal static class TextTable
{
    public static string Lookup(int id)
    {
        return id.ToString();
    }
}
