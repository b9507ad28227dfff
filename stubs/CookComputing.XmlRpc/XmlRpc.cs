// Stand-in for the XML-RPC.NET library (CookComputing.XmlRpc), which no registry here serves.
// It holds only what Med Log Backup calls: the attributes on its interface, XmlRpcStruct, and a
// client proxy that sends each interface call as an XML-RPC methodCall by HTTP POST to its Url.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Xml.Linq;

namespace CookComputing.XmlRpc
{
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
    public class XmlRpcServiceAttribute : Attribute
    {
        public bool UseIntTag { get; set; }
        public bool UseStringTag { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class XmlRpcMethodAttribute : Attribute
    {
        public XmlRpcMethodAttribute(string method) { Method = method; }
        public string Method { get; private set; }
    }

    /// <summary>An untyped XML-RPC struct: member name to value.</summary>
    public class XmlRpcStruct : Hashtable { }

    public interface IXmlRpcProxy
    {
        string Url { get; set; }
    }

    public class XmlRpcFaultException : Exception
    {
        public XmlRpcFaultException(string faultString) : base(faultString) { }
    }

    public static class XmlRpcProxyGen
    {
        public static T Create<T>() {
            return (T)new Proxy(typeof(T)).GetTransparentProxy();
        }

        class Proxy : RealProxy, IRemotingTypeInfo
        {
            const string DateFormat = "yyyyMMdd'T'HH':'mm':'ss";
            readonly Type type;
            readonly XmlRpcServiceAttribute service;
            string url;

            public Proxy(Type type) : base(type) {
                this.type = type;
                service = (XmlRpcServiceAttribute)Attribute.GetCustomAttribute(type, typeof(XmlRpcServiceAttribute)) ?? new XmlRpcServiceAttribute();
            }

            public string TypeName { get { return type.FullName; } set { } }

            public bool CanCastTo(Type fromType, object o) {
                return fromType.IsAssignableFrom(type) || fromType == typeof(IXmlRpcProxy);
            }

            public override IMessage Invoke(IMessage msg) {
                IMethodCallMessage call = (IMethodCallMessage)msg;
                MethodInfo method = (MethodInfo)call.MethodBase;
                object result = null;
                if (method.DeclaringType == typeof(IXmlRpcProxy)) {
                    if (method.Name == "set_Url") url = (string)call.Args[0];
                    else result = url;
                } else {
                    try {
                        result = Send(method, call.Args);
                    } catch (Exception e) {
                        return new ReturnMessage(e, call);
                    }
                }
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }

            object Send(MethodInfo method, object[] args) {
                XmlRpcMethodAttribute name = (XmlRpcMethodAttribute)Attribute.GetCustomAttribute(method, typeof(XmlRpcMethodAttribute));
                XElement request = new XElement("methodCall",
                    new XElement("methodName", name != null ? name.Method : method.Name),
                    new XElement("params", args.Select(a => new XElement("param", Write(a)))));
                string reply;
                using (WebClient client = new WebClient()) {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "text/xml";
                    reply = client.UploadString(url, "<?xml version=\"1.0\"?>" + request.ToString(SaveOptions.DisableFormatting));
                }
                XElement response = XElement.Parse(reply);
                XElement fault = response.Element("fault");
                if (fault != null) {
                    XmlRpcStruct detail = (XmlRpcStruct)Read(fault.Element("value"), typeof(object));
                    // The fault's faultCode is dropped in this stub and only faultString is kept.
                    // XML-RPC.NET's XmlRpcFaultException also carries the fault code.
                    throw new XmlRpcFaultException(Convert.ToString(detail["faultString"]));
                }
                return Read(response.Element("params").Element("param").Element("value"), method.ReturnType);
            }

            XElement Write(object value) {
                object content;
                // In this stub a null argument goes out as an empty string, and a byte[] is not
                // written as base64. XML-RPC.NET throws on null parameters and sends byte[] as
                // base64.
                if (value == null || value is string) content = service.UseStringTag ? new XElement("string", value ?? "") : (object)(value ?? "");
                else if (value is int) content = new XElement(service.UseIntTag ? "int" : "i4", value);
                else if (value is bool) content = new XElement("boolean", (bool)value ? 1 : 0);
                else if (value is double) content = new XElement("double", ((double)value).ToString("R", CultureInfo.InvariantCulture));
                else if (value is DateTime) content = new XElement("dateTime.iso8601", ((DateTime)value).ToString(DateFormat, CultureInfo.InvariantCulture));
                else if (value is Array) content = new XElement("array", new XElement("data", ((Array)value).Cast<object>().Select(Write)));
                else content = new XElement("struct", value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                    .Select(f => new XElement("member", new XElement("name", f.Name), Write(f.GetValue(value)))));
                return new XElement("value", content);
            }

            object Read(XElement value, Type target) {
                XElement typed = value.Elements().FirstOrDefault();
                string text = typed == null ? value.Value : typed.Value;
                object result;
                // This stub has no case for base64 or nil, so such values come back as their text
                // and are then converted to the target type.
                switch (typed == null ? "string" : typed.Name.LocalName) {
                    case "array":
                        XElement[] items = typed.Element("data").Elements("value").ToArray();
                        Type element = target.IsArray ? target.GetElementType() : typeof(object);
                        Array array = Array.CreateInstance(element, items.Length);
                        for (int i = 0; i < items.Length; i++) array.SetValue(Read(items[i], element), i);
                        return array;
                    case "struct":
                        if (target == typeof(object) || target == typeof(XmlRpcStruct)) {
                            XmlRpcStruct untyped = new XmlRpcStruct();
                            foreach (XElement m in typed.Elements("member")) untyped[m.Element("name").Value] = Read(m.Element("value"), typeof(object));
                            return untyped;
                        }
                        object typedStruct = Activator.CreateInstance(target);
                        // A reply member with no matching public field is skipped, and fields the
                        // reply lacks keep their defaults. By default XML-RPC.NET raises an error
                        // for a struct member that is missing.
                        foreach (XElement m in typed.Elements("member")) {
                            FieldInfo field = target.GetField(m.Element("name").Value);
                            if (field != null) field.SetValue(typedStruct, Read(m.Element("value"), field.FieldType));
                        }
                        return typedStruct;
                    case "int":
                    case "i4":
                        result = int.Parse(text, CultureInfo.InvariantCulture);
                        break;
                    case "boolean":
                        result = text.Trim() == "1";
                        break;
                    case "double":
                        result = double.Parse(text, CultureInfo.InvariantCulture);
                        break;
                    case "dateTime.iso8601":
                        result = DateTime.ParseExact(text.Trim(), DateFormat, CultureInfo.InvariantCulture);
                        break;
                    default:
                        result = text;
                        break;
                }
                return target == typeof(object) || target.IsInstanceOfType(result) ? result : Convert.ChangeType(result, target, CultureInfo.InvariantCulture);
            }
        }
    }
}
