namespace GovernmentTerminal;

/// <summary>One typed command: the verb and the text after it.</summary>
public sealed class TerminalCommand
{
    public TerminalCommand(string verb, string argument)
    {
        Verb = verb;
        Argument = argument;
    }

    public string Verb { get; set; }
    public string Argument { get; }
}
