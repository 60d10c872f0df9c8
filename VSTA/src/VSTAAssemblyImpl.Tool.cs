using System;

internal enum VSTAEntryPointType { kNone, kSub }

internal partial class VSTAAssemblyImpl
{
  public static string GetVSTAToolGuid(Type type, string Namespace)
  {
    foreach (var attr in type.CustomAttributes)
    {
      // The tool's GUID is the first constructor argument of its CgsAddInTool attribute.
      if (attr.AttributeType.FullName.Equals(Namespace + ".CgsAddInTool"))
        return attr.ConstructorArguments[0].Value as string;               // CgsAddInTool
    }
    return null;
  }
}
