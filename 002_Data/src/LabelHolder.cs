/// <summary>
/// Parameter that holds one settable string label, starting as null; Kind() reports 4.
/// </summary>
internal sealed class LabelHolder
    : ParameterBase
{
    private string m_label;

    public LabelHolder()
    {
    }

    public string GetLabel()
    {
        return m_label;
    }

    public void SetLabel(string label)
    {
        m_label = label;
    }

    public override byte Kind()
    {
        return 4;
    }
}
