/*
 * Uses reflection to find add-in modules, tools and macros in a loaded assembly and to run one
 * macro by name. Attributes are matched by full type name, built from the caller's Namespace plus
 * a fixed suffix. StartMethod drives the flow: it looks up the type, checks that it is a module or
 * tool, builds it with the app object, then invokes a public parameterless instance method.
 * Results come back as strings instead of exceptions, and an empty string means success.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

internal partial class VSTAAssemblyImpl
{
  /// <summary>
  /// Returns the public constructor taking exactly one object, but only if it carries the attribute
  /// named Namespace + ".CgsAddInConstructor" (for Namespace "Foo", that is
  /// "Foo.CgsAddInConstructor"); otherwise returns null.
  /// </summary>
  public static ConstructorInfo GetModuleConstructor(Type type, string Namespace)
  {
    var ctr = type.GetConstructor(new Type[] { typeof(object) } );
    if (ctr == null)
      return null;
    if (!ctr.IsPublic) // Must be public constructor
      return null;
    using (var ctrAttrs = ctr.CustomAttributes.GetEnumerator())
    {
      while (ctrAttrs.MoveNext())
      {
        if (ctrAttrs.Current.AttributeType.FullName.Equals(Namespace + ".CgsAddInConstructor"))
          return ctr;                                                          // CgsAddInConstructor
      }
    }
    return null;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  public static bool IsVSTATool(Type type, string Namespace)
  {
    // A type counts as a tool whenever GetVSTAToolGuid yields a non-null value.
    return VSTAAssemblyImpl.GetVSTAToolGuid(type, Namespace) != null;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  public static bool IsVSTAModule(Type type, string Namespace)
  {
    bool hasModuleAttribute = false;
    using (var attrs = type.CustomAttributes.GetEnumerator())
    {
      while (attrs.MoveNext())
      {
        if (attrs.Current.AttributeType.FullName.Equals(Namespace + ".CgsAddInModule"))
        {
          hasModuleAttribute = true;
          break;
        }
      }
    }
    // A module needs both the CgsAddInModule attribute on the type and the attributed constructor.
    if (!hasModuleAttribute)
      return false;
    if (VSTAAssemblyImpl.GetModuleConstructor(type, Namespace) == null)
      return false;
    return true;
  }

  /// <summary>
  /// Yields kSub only for a non-constructor, non-generic, parameterless, void method carrying
  /// CgsAddInMacro; every other case yields kNone.
  /// </summary>
  public static VSTAEntryPointType GetEntryPointType(MethodInfo method, string Namespace)
  {
    if (method.IsConstructor)
      return VSTAEntryPointType.kNone; // VSTA don't want 'em
    if (method.ContainsGenericParameters)
      return VSTAEntryPointType.kNone; // VSTA don't want 'em
    var parms = method.GetParameters();
    if (parms.Length > 0)
      return VSTAEntryPointType.kNone; // VSTA don't want 'em
    var ret = method.ReturnType;
    if (ret.FullName != "System.Void")
      return VSTAEntryPointType.kNone; // Must return 'void', VSTA don't want 'em otherwise
    using (var attrs = method.CustomAttributes.GetEnumerator())
    {
      while (attrs.MoveNext())
      {
        if (attrs.Current.AttributeType.FullName.Equals(Namespace + ".CgsAddInMacro"))
          return VSTAEntryPointType.kSub;                                      // CgsAddInMacro
      }
    }
    return VSTAEntryPointType.kNone; // VSTA don't want 'em
  }

  public static Object ConstructModule(Type type, Object app, string Namespace)
  {
    var ctr = VSTAAssemblyImpl.GetModuleConstructor(type, Namespace);
    if (ctr == null)
      return null;
    // The app object is the single constructor argument; a throwing constructor surfaces as
    // TargetInvocationException, caught in StartMethod.
    return ctr.Invoke(new object[] { app });
  }

  public static string StartMethod(Assembly assembly, Object app, string module, string method, string Namespace)
  {
    try
    {
      if ((assembly != null) && (app != null))
      {
        Type macroType = assembly.GetType(module);
        if (macroType == null)
          return "Module not found";

        if (!(IsVSTAModule(macroType, Namespace) || IsVSTATool(macroType, Namespace)))
          return "Not a module or tool";

        // A tool without the attributed constructor passes the check above but ends here with
        // "Module creation failed".
        var macroInstance = ConstructModule(macroType, app, Namespace);
        if (macroInstance == null)
          return "Module creation failed";

        System.Type instanceType = macroInstance.GetType(); // Get its type.
        if (instanceType == null)
          return "Module has no type???";

        // Get the public instance method with the requested name
        MethodInfo mi = instanceType.GetMethod(method, BindingFlags.Instance | BindingFlags.Public);
        if (mi == null)
          return "No macro found with that name";

        Object[] parms = new Object[0];
        // Exceptions thrown by the macro arrive wrapped, so the catch below walks inner exceptions
        // to reach the macro's own message.
        mi.Invoke(macroInstance, parms);
        return "";
      }
      else
        return "Missing assembly or app";
    }
    catch (Exception e)
    {
      try
      {
        string message = e.Message;
        // Appends each inner message outermost first, e.g. "A" then "B" gives "A\nWhich was caused
        // by:\nB".
        for (; ; )
        {
          e = e.InnerException;
          if (e == null)
            break;
          message += "\nWhich was caused by:\n" + e.Message;
        }
        return message;
      }
      catch (Exception)
      {
        // Returned if building the message itself throws.
        return "Error when formatting exception message";
      }
    }
  }

}
