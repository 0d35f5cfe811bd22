// Stand-in for the IDE platform's command line builder (JetBrains.Util.CommandLineBuilderJet)
using System.Collections.Generic;

namespace JetBrains.Util
{
  public class CommandLineBuilderJet
  {
    private readonly List<string> myParameters = new List<string>();

    public CommandLineBuilderJet AppendParameterWithQuoting(string parameter)
    {
      myParameters.Add(parameter.Length > 0 && parameter.IndexOfAny(new[] {' ', '\t', '"'}) < 0
        ? parameter
        : "\"" + parameter.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
      return this;
    }

    /// <summary>
    /// Appends the text as it is, unquoted.
    /// </summary>
    public CommandLineBuilderJet AppendSwitch(string text)
    {
      myParameters.Add(text);
      return this;
    }

    public override string ToString() => string.Join(" ", myParameters);
  }
}
