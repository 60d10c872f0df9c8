/*
 * Loads an add-in assembly and lists each exported type that VSTAAssemblyImpl accepts as a module
 * or a tool, giving a tool's GUID and the public instance methods whose entry-point type is kSub.
 * Given four arguments, it then runs one named macro through StartMethod with an App instance.
 */
using System;
using System.Reflection;

// A stand-in for the host application's object, which is handed to each module it builds.
class App
{
  public override string ToString() { return "VstaExample application"; }
}

static class Program
{
  static int Main(string[] args)
  {
    // Only two or four arguments are accepted; three are rejected, because a macro needs both a
    // module and a method name.
    if (args.Length != 2 && args.Length != 4)
    {
      Console.Error.WriteLine("Usage: VstaExample <addin.dll> <attribute-namespace> [<module> <macro>]");
      return 2;
    }
    var assembly = Assembly.LoadFrom(args[0]);
    string ns = args[1];
    foreach (var type in assembly.GetExportedTypes())
    {
      if (VSTAAssemblyImpl.IsVSTAModule(type, ns))
        Console.WriteLine(type.FullName + ": module");
      else if (VSTAAssemblyImpl.IsVSTATool(type, ns))
        Console.WriteLine(type.FullName + ": tool " + VSTAAssemblyImpl.GetVSTAToolGuid(type, ns));
      else
        continue;
      foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
        if (VSTAAssemblyImpl.GetEntryPointType(method, ns) == VSTAEntryPointType.kSub)
          Console.WriteLine("  " + method.Name);
    }
    if (args.Length == 4)
    {
      string message = VSTAAssemblyImpl.StartMethod(assembly, new App(), args[2], args[3], ns);
      // An empty string from StartMethod prints "macro ran"; any other string is printed as it is.
      Console.WriteLine(message == "" ? "macro ran" : message);
    }
    return 0;
  }
}
