/*
 * Declares its own Cgs* attribute classes in SampleHost, then marks one module class with two
 * parameterless macros and one tool class with a GUID.
 */
using System;

namespace SampleHost
{
  public class CgsAddInModule : Attribute { }
  public class CgsAddInConstructor : Attribute { }
  public class CgsAddInMacro : Attribute { }
  public class CgsAddInTool : Attribute
  {
    /// <summary>
    /// GetVSTAToolGuid reads this guid as the attribute's first constructor argument, when it is
    /// given SampleHost as the namespace.
    /// </summary>
    public CgsAddInTool(string guid) { Guid = guid; }
    public string Guid { get; private set; }
  }

  [CgsAddInModule]
  public class Greetings
  {
    private readonly object app;

    [CgsAddInConstructor]
    public Greetings(object app) { this.app = app; }

    [CgsAddInMacro]
    public void SayHello() { Console.WriteLine("Hello from " + app); }

    [CgsAddInMacro]
    public void SayGoodbye() { Console.WriteLine("Goodbye from " + app); }
  }

  [CgsAddInTool("6F1C2A3B-4D5E-4F60-8A71-92B3C4D5E6F7")]
  public class Ruler { }
}
