using System;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace MacHost
{
  public class CommandLine
  {
    private StringDictionary Parameters;

    public CommandLine(string[] Args)
    {
      this.Parameters = new StringDictionary();
      Regex Splitter = new Regex(@"^-{1,2}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
      Regex Remover = new Regex(@"^['""]?(.*?)['""]?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

      string Parameter = null;
      string[] Parts;
      foreach (string Txt in Args)
      {
        Parts = Splitter.Split(Txt, 3);
        switch (Parts.Length)
        {

          // Found a value (for the last parameter found (space separator))
          case 1:
            if (Parameter != null)
            {
              if (!this.Parameters.ContainsKey(Parameter))
              {
                Parts[0] = Remover.Replace(Parts[0], @"$1");
                this.Parameters.Add(Parameter, Parts[0]);
              }
              Parameter = null;
            }

            // else Error: no parameter waiting for a value (skipped)
            break;

          // Found just a parameter
          case 2:

            // The last parameter is still waiting. 
            // With no value, set it to true.
            if (Parameter != null)
            {
              if (!this.Parameters.ContainsKey(Parameter))
                this.Parameters.Add(Parameter, "true");
            }
            Parameter = Parts[1];
            break;

          // Parameter with value. 
          case 3:

            // The last parameter is still waiting. 
            // With no value, set it to true.
            if (Parameter != null)
            {
              if (!this.Parameters.ContainsKey(Parameter))
                this.Parameters.Add(Parameter, "true");
            }
            Parameter = Parts[1];

            // Remove possible enclosing characters (",')
            if (!this.Parameters.ContainsKey(Parameter))
            {
              Parts[2] = Remover.Replace(Parts[2], "$1");
              this.Parameters.Add(Parameter, Parts[2]);
            }
            Parameter = null;
            break;
        }
      }

      // In case a parameter is still waiting
      if (Parameter != null)
      {
        if (!this.Parameters.ContainsKey(Parameter))
          this.Parameters.Add(Parameter, "true");
      }
    }

    // Retrieve a parameter value if it exists 
    public string this[string Param]
    {
      get
      {
        return (Parameters[Param]);
      }
    }
  }
}
