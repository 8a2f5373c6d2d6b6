/*
 * Pairs a menu entry's display text with a job identifier and the command to run. ToString returns
 * the name, so lists without a template show it.
 */
using System.Windows.Input;

public sealed class JobCommandItem
{
    private string id;

    public JobCommandItem(string name, string id, ICommand command)
    {
        Name = name;
        SetId(id);
        Command = command;
    }

    public string Name { get; set; }

    public string GetId()
    {
        return id;
    }

    public void SetId(string value)
    {
        id = value;
    }

    public ICommand Command { get; set; }

    public override string ToString()
    {
        return Name;
    }
}
