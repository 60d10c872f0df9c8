// A stand-in for the CookComputing.XmlRpc client library, only the members this project calls:
// the XmlRpcUrl / XmlRpcMethod attributes, the IXmlRpcProxy marker, the two exception types and
// XmlRpcProxyGen.Create, which returns a proxy that posts real XML-RPC calls over HTTP.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace CookComputing.XmlRpc
{
  // Endpoint that every method of the proxy interface is posted to.
  [AttributeUsage(AttributeTargets.Interface)]
  public class XmlRpcUrlAttribute : Attribute
  {
    public XmlRpcUrlAttribute(string url) { Uri = url; }
    public string Uri { get; private set; }
  }

  // Remote method name; with StructParams the arguments go as one struct keyed by parameter name.
  [AttributeUsage(AttributeTargets.Method)]
  public class XmlRpcMethodAttribute : Attribute
  {
    public XmlRpcMethodAttribute(string method) { Method = method; }
    public string Method { get; private set; }
    public bool StructParams { get; set; }
  }

  // Marker for proxy interfaces.
  public interface IXmlRpcProxy { }

  // Malformed or unexpected request/response content. Serializable because the remoting proxy
  // (on Mono) serializes exceptions it hands back to the caller.
  [Serializable]
  public class XmlRpcException : Exception
  {
    public XmlRpcException(string message) : base(message) { }
    public XmlRpcException(string message, Exception inner) : base(message, inner) { }
    protected XmlRpcException(SerializationInfo info, StreamingContext context) : base(info, context) { }
  }

  // A <fault> answered by the server.
  [Serializable]
  public class XmlRpcFaultException : XmlRpcException
  {
    public XmlRpcFaultException(int faultCode, string faultString)
      : base("Server returned a fault exception: [" + faultCode + "] " + faultString)
    {
      FaultCode = faultCode;
      FaultString = faultString;
    }
    protected XmlRpcFaultException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
      FaultCode = info.GetInt32("FaultCode");
      FaultString = info.GetString("FaultString");
    }
    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      base.GetObjectData(info, context);
      info.AddValue("FaultCode", FaultCode);
      info.AddValue("FaultString", FaultString);
    }
    public int FaultCode { get; private set; }
    public string FaultString { get; private set; }
  }

  public static class XmlRpcProxyGen
  {
    public static object Create(Type itf)
    {
      var url = (XmlRpcUrlAttribute)Attribute.GetCustomAttribute(itf, typeof(XmlRpcUrlAttribute));
      if (!itf.IsInterface || url == null)
        throw new ArgumentException("Expected an interface with an XmlRpcUrl attribute.", "itf");
      // The stub answers calls through a remoting transparent proxy, unlike the real library,
      // which emits a class deriving from XmlRpcClientProtocol with settable Url, Timeout and
      // similar members.
      return new Proxy(itf, url.Uri).GetTransparentProxy();
    }

    private class Proxy : RealProxy
    {
      private readonly string m_Url;

      public Proxy(Type itf, string url) : base(itf) { m_Url = url; }

      public override IMessage Invoke(IMessage msg)
      {
        var call = (IMethodCallMessage)msg;
        try
        {
          object result = Call((MethodInfo)call.MethodBase, call.Args);
          return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }
        catch (Exception ex)
        {
          // Hand the original exception (e.g. WebException) back to the caller unchanged; nothing
          // here is invoked through reflection, but unwrap defensively should a wrapper appear.
          while (ex is TargetInvocationException && ex.InnerException != null)
            ex = ex.InnerException;
          return new ReturnMessage(ex, call);
        }
      }

      private object Call(MethodInfo method, object[] args)
      {
        var attr = (XmlRpcMethodAttribute)Attribute.GetCustomAttribute(method, typeof(XmlRpcMethodAttribute));
        if (attr == null)
          throw new NotSupportedException(method.Name + " has no XmlRpcMethod attribute.");

        byte[] body = BuildRequest(attr, method.GetParameters(), args);
        var request = (HttpWebRequest)WebRequest.Create(m_Url);
        request.Method = "POST";
        request.ContentType = "text/xml";
        request.ContentLength = body.Length;
        using (Stream stream = request.GetRequestStream())
          stream.Write(body, 0, body.Length);

        object value;
        using (WebResponse response = request.GetResponse())
        using (Stream stream = response.GetResponseStream())
          value = ParseResponse(stream);
        // Structs come back as Dictionary<string, object> and arrays as object[], so a method
        // declared to return a custom struct or a string[] throws here, while the real library
        // converts the value to the declared return type.
        if (method.ReturnType != typeof(void) && !method.ReturnType.IsInstanceOfType(value))
          throw new XmlRpcException("Response type " + (value == null ? "null" : value.GetType().Name)
            + " does not match return type " + method.ReturnType.Name + ".");
        return value;
      }

      private static byte[] BuildRequest(XmlRpcMethodAttribute attr, ParameterInfo[] pars, object[] args)
      {
        var mem = new MemoryStream();
        var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false) };
        using (XmlWriter w = XmlWriter.Create(mem, settings))
        {
          w.WriteStartElement("methodCall");
          w.WriteElementString("methodName", attr.Method);
          w.WriteStartElement("params");
          if (attr.StructParams)
          {
            // One struct whose members are the method's parameter names.
            var members = new List<KeyValuePair<string, object>>();
            for (int i = 0; i < pars.Length; i++)
              members.Add(new KeyValuePair<string, object>(pars[i].Name, args[i]));
            w.WriteStartElement("param");
            w.WriteStartElement("value");
            WriteStruct(w, members);
            w.WriteEndElement();
            w.WriteEndElement();
          }
          else
            foreach (object arg in args)
            {
              w.WriteStartElement("param");
              WriteValue(w, arg);
              w.WriteEndElement();
            }
          w.WriteEndElement();
          w.WriteEndElement();
        }
        return mem.ToArray();
      }

      private static void WriteStruct(XmlWriter w, IEnumerable<KeyValuePair<string, object>> members)
      {
        w.WriteStartElement("struct");
        foreach (var member in members)
        {
          w.WriteStartElement("member");
          w.WriteElementString("name", member.Key);
          WriteValue(w, member.Value);
          w.WriteEndElement();
        }
        w.WriteEndElement();
      }

      private static void WriteValue(XmlWriter w, object value)
      {
        if (value == null)
          throw new XmlRpcException("Null values cannot be sent over XML-RPC.");
        Type t = value.GetType();
        w.WriteStartElement("value");
        // Only strings, ints, bools, doubles, arrays and public-field objects are written. A
        // byte[] fails on its byte elements and a DateTime goes out as an empty struct, whereas
        // the real library sends base64 and dateTime.iso8601.
        if (value is string)
          w.WriteElementString("string", (string)value);
        else if (value is int)
          w.WriteElementString("i4", ((int)value).ToString(CultureInfo.InvariantCulture));
        else if (value is bool)
          w.WriteElementString("boolean", (bool)value ? "1" : "0");
        else if (value is double)
          w.WriteElementString("double", ((double)value).ToString("R", CultureInfo.InvariantCulture));
        else if (value is Array)
        {
          w.WriteStartElement("array");
          w.WriteStartElement("data");
          foreach (object item in (Array)value)
            WriteValue(w, item);
          w.WriteEndElement();
          w.WriteEndElement();
        }
        else if (t.IsPrimitive || t.IsEnum)
          throw new XmlRpcException("Type " + t.Name + " is not supported.");
        else // structs and classes: their public instance fields, named as declared
          WriteStruct(w, t.GetFields(BindingFlags.Public | BindingFlags.Instance)
            .Select(f => new KeyValuePair<string, object>(f.Name, f.GetValue(value))));
        w.WriteEndElement();
      }

      private static object ParseResponse(Stream stream)
      {
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        var doc = new XmlDocument();
        try { using (XmlReader reader = XmlReader.Create(stream, settings)) doc.Load(reader); }
        catch (XmlException ex) { throw new XmlRpcException("Response is not valid XML: " + ex.Message, ex); }

        XmlElement root = doc.DocumentElement;
        if (root == null || root.Name != "methodResponse")
          throw new XmlRpcException("Response has no methodResponse element.");

        XmlNode fault = root.SelectSingleNode("fault/value");
        if (fault != null)
        {
          var members = ParseValue(fault) as Dictionary<string, object>;
          object code, text = null;
          if (members == null || !members.TryGetValue("faultCode", out code) || !(code is int))
            throw new XmlRpcException("Response contains a malformed fault.");
          members.TryGetValue("faultString", out text);
          throw new XmlRpcFaultException((int)code, text as string ?? "");
        }

        XmlNodeList values = root.SelectNodes("params/param/value");
        if (values.Count != 1)
          throw new XmlRpcException("Response does not contain exactly one param value.");
        return ParseValue(values[0]);
      }

      private static object ParseValue(XmlNode value)
      {
        XmlElement typed = value.ChildNodes.OfType<XmlElement>().FirstOrDefault();
        if (typed == null)
          return value.InnerText; // no type element means string

        try
        {
          switch (typed.Name)
          {
            case "string": return typed.InnerText;
            case "i4":
            case "int": return int.Parse(typed.InnerText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
            case "double": return double.Parse(typed.InnerText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            case "boolean":
              string b = typed.InnerText.Trim();
              if (b != "0" && b != "1") throw new FormatException("Invalid boolean '" + b + "'.");
              return b == "1";
            case "array":
              return typed.SelectNodes("data/value").Cast<XmlNode>().Select(ParseValue).ToArray();
            case "struct":
              var members = new Dictionary<string, object>();
              foreach (XmlNode member in typed.SelectNodes("member"))
              {
                XmlNode name = member.SelectSingleNode("name"), inner = member.SelectSingleNode("value");
                if (name == null || inner == null)
                  throw new FormatException("Struct member without name or value.");
                members[name.InnerText] = ParseValue(inner);
              }
              return members;
            // dateTime.iso8601 and base64 values end up here as malformed, though the real library
            // reads them as DateTime and byte[].
            default:
              throw new FormatException("Unsupported value type <" + typed.Name + ">.");
          }
        }
        catch (Exception ex) when (ex is FormatException || ex is OverflowException)
        {
          throw new XmlRpcException("Malformed response value: " + ex.Message, ex);
        }
      }
    }
  }
}
