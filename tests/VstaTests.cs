/*
 * Checks how VSTAAssemblyImpl finds and runs add-in entry points by reflection. The attribute
 * classes are declared in VstaTestAddIn, and that namespace is passed with each call, so the
 * lookups match them there. Macros is a complete module whose methods cover success, a nested
 * exception and signatures that do not count. The other classes each lack one thing that a module
 * or tool needs. StartMethod reports its outcome as a string: empty on success, a message
 * otherwise.
 */
using System;
using System.Reflection;
using Xunit;

namespace VstaTestAddIn
{
  public class CgsAddInModule : Attribute { }
  public class CgsAddInConstructor : Attribute { }
  public class CgsAddInMacro : Attribute { }
  public class CgsAddInTool : Attribute { public CgsAddInTool(string guid) { } }

  [CgsAddInModule]
  public class Macros
  {
    /// <summary>
    /// Static so that the test can see afterwards which application object the module's constructor
    /// received.
    /// </summary>
    public static object Seen;
    private readonly object app;
    [CgsAddInConstructor] public Macros(object app) { this.app = app; }
    [CgsAddInMacro] public void Record() { Seen = app; }
    /// <summary>
    /// Nests B inside A, so the reported chain has two causes after the invocation wrapper.
    /// </summary>
    [CgsAddInMacro] public void Throw() { throw new InvalidOperationException("A", new Exception("B")); }
    /// <summary>
    /// Marked, but neither counts as a macro: this one takes a parameter and the next returns a
    /// value.
    /// </summary>
    [CgsAddInMacro] public void WithParameter(int x) { }
    [CgsAddInMacro] public int ReturnsValue() { return 0; }
    public void NoAttribute() { }
  }

  public class NoModuleAttribute { [CgsAddInConstructor] public NoModuleAttribute(object app) { } }

  [CgsAddInModule]
  public class NoConstructorAttribute { public NoConstructorAttribute(object app) { } }

  // Its constructors are marked, but none is both public and takes one object.
  [CgsAddInModule]
  public class NoPublicObjectConstructor
  {
    [CgsAddInConstructor] internal NoPublicObjectConstructor(object app) { }
    [CgsAddInConstructor] public NoPublicObjectConstructor(string app) { }
  }

  [CgsAddInTool("0D4C3B2A-1F0E-4D9C-8B7A-695847362514")]
  public class Tool { }
}

namespace Tests
{
  public class VstaTests
  {
    private const string Ns = "VstaTestAddIn";
    private static readonly Assembly AddIn = typeof(VstaTestAddIn.Macros).Assembly;

    private static string Start(string module, string macro, object app)
    {
      // The module is named by its full type name, namespace included.
      return VSTAAssemblyImpl.StartMethod(AddIn, app, Ns + "." + module, macro, Ns);
    }

    [Fact]
    public void MarkedModuleMacroRunsWithTheApplicationObject()
    {
      var app = new object();
      // An empty string is the success result.
      Assert.Equal("", Start("Macros", "Record", app));
      Assert.Same(app, VstaTestAddIn.Macros.Seen);
    }

    [Theory]
    [InlineData(typeof(VstaTestAddIn.Macros), true)]
    [InlineData(typeof(VstaTestAddIn.NoModuleAttribute), false)]
    [InlineData(typeof(VstaTestAddIn.NoConstructorAttribute), false)]
    [InlineData(typeof(VstaTestAddIn.NoPublicObjectConstructor), false)]
    public void ModuleNeedsAttributeAndMarkedPublicObjectConstructor(Type type, bool isModule)
    {
      Assert.Equal(isModule, VSTAAssemblyImpl.IsVSTAModule(type, Ns));
    }

    [Fact]
    public void ToolNeedsToolAttributeWhichCarriesItsGuid()
    {
      // The GUID comes back exactly as written in the attribute.
      Assert.Equal("0D4C3B2A-1F0E-4D9C-8B7A-695847362514", VSTAAssemblyImpl.GetVSTAToolGuid(typeof(VstaTestAddIn.Tool), Ns));
      Assert.True(VSTAAssemblyImpl.IsVSTATool(typeof(VstaTestAddIn.Tool), Ns));
      Assert.Null(VSTAAssemblyImpl.GetVSTAToolGuid(typeof(VstaTestAddIn.Macros), Ns));
      Assert.False(VSTAAssemblyImpl.IsVSTATool(typeof(VstaTestAddIn.Macros), Ns));
    }

    [Theory]
    [InlineData("Record", true)]
    [InlineData("WithParameter", false)]
    [InlineData("ReturnsValue", false)]
    [InlineData("NoAttribute", false)]
    public void MacroIsMarkedParameterlessVoidMethod(string name, bool isMacro)
    {
      // Only a marked, parameterless void method yields kSub; every other case here yields kNone.
      var expected = isMacro ? VSTAEntryPointType.kSub : VSTAEntryPointType.kNone;
      Assert.Equal(expected, VSTAAssemblyImpl.GetEntryPointType(typeof(VstaTestAddIn.Macros).GetMethod(name), Ns));
    }

    [Fact]
    public void StartMethodNamesWhatIsMissing()
    {
      Assert.Equal("Module not found", Start("Missing", "Record", new object()));
      Assert.Equal("No macro found with that name", Start("Macros", "Missing", new object()));
      // A null app is refused even though Macros and Record both exist.
      Assert.Equal("Missing assembly or app", Start("Macros", "Record", null));
    }

    [Fact]
    public void StartMethodChainsInnerExceptionMessages()
    {
      // Invoke wraps what the macro throws, so the chain starts with the wrapper's message.
      string wrapper = new TargetInvocationException(null).Message;
      // Each message follows the previous one after a line reading "Which was caused by:", going
      // from the wrapper to A, then to B.
      Assert.Equal(wrapper + "\nWhich was caused by:\nA\nWhich was caused by:\nB", Start("Macros", "Throw", new object()));
    }
  }
}
