// Stand-in for the AjaxPro library: the method attribute, the page registration that writes the
// script proxy into the page, and a handler that serves the proxy and runs a marked method on a
// POST, answering JSON {"value":..., "error":...}, with the session the attribute asks for.
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.SessionState;
using System.Web.UI;

namespace AjaxPro
{
    public enum HttpSessionStateRequirement
    {
        None,
        Read,
        ReadWrite
    }

    /// <summary>Marks a method the page's script may call; without a requirement the session can be written.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class AjaxMethodAttribute : Attribute
    {
        private HttpSessionStateRequirement myRequirement;

        /// <summary>
        /// With no argument, this stub asks for a read-write session, so the factory serves the
        /// call through SessionCall. In AjaxPro itself the default is
        /// HttpSessionStateRequirement.None, and the method gets no session unless one is asked
        /// for.
        /// </summary>
        public AjaxMethodAttribute() : this(HttpSessionStateRequirement.ReadWrite) { }

        public AjaxMethodAttribute(HttpSessionStateRequirement requirement)
        {
            Requirement = requirement;
        }

        public HttpSessionStateRequirement Requirement
        {
            get { return myRequirement; }
            private set { myRequirement = value; }
        }
    }

    public static class Utility
    {
        /// <summary>Adds the script proxy of the type's marked methods to the page being served.</summary>
        public static void RegisterTypeForAjax(Type type)
        {
            Page page = (Page)HttpContext.Current.Handler;
            page.ClientScript.RegisterClientScriptInclude(typeof(Utility), "ajaxpro-core", VirtualPathUtility.ToAbsolute("~/ajaxpro/core.ashx"));
            page.ClientScript.RegisterClientScriptInclude(type, type.FullName, Url(type));
        }

        internal static string Url(Type type)
        {
            return VirtualPathUtility.ToAbsolute("~/ajaxpro/" + type.FullName + "," + type.Assembly.GetName().Name + ".ashx");
        }
    }

    /// <summary>Serves ajaxpro/core.ashx and ajaxpro/{type},{assembly}.ashx.</summary>
    public class AjaxHandlerFactory : IHttpHandlerFactory
    {
        public IHttpHandler GetHandler(HttpContext context, string requestType, string url, string pathTranslated)
        {
            string name = VirtualPathUtility.GetFileName(context.Request.FilePath);
            name = name.Substring(0, name.Length - ".ashx".Length);
            if (name == "core") return new CoreScript();
            Type type = Type.GetType(name, true);
            if (requestType != "POST") return new Proxy(type);
            MethodInfo method = type.GetMethod(context.Request.Headers["X-AjaxPro-Method"] ?? "");
            AjaxMethodAttribute mark = method == null ? null : (AjaxMethodAttribute)Attribute.GetCustomAttribute(method, typeof(AjaxMethodAttribute));
            if (mark == null) throw new HttpException(404, "No such AJAX method");
            switch (mark.Requirement)
            {
                case HttpSessionStateRequirement.ReadWrite: return new SessionCall(type, method);
                case HttpSessionStateRequirement.Read: return new ReadSessionCall(type, method);
                default: return new Call(type, method);
            }
        }

        public void ReleaseHandler(IHttpHandler handler)
        {
        }
    }

    internal class CoreScript : IHttpHandler
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/javascript";
            context.Response.Write(
                "var AjaxPro = { ns: function (n) { var o = window; n.split('.').forEach(function (p) { o = o[p] = o[p] || {}; }); return o; },\n" +
                " call: function (url, method, args, callback) {\n" +
                "  var x = new XMLHttpRequest(); x.open('POST', url, !!callback);\n" +
                "  x.setRequestHeader('Content-Type', 'application/json; charset=utf-8'); x.setRequestHeader('X-AjaxPro-Method', method);\n" +
                "  var done = function () { var res; try { res = JSON.parse(x.responseText); } catch (e) { res = { value: null, error: { Message: x.responseText } }; } if (callback) callback(res); return res; };\n" +
                "  if (callback) { x.onreadystatechange = function () { if (x.readyState == 4) done(); }; }\n" +
                "  x.send(JSON.stringify(args)); return callback ? null : done(); } };\n");
        }
    }

    /// <summary>The type's marked methods as script functions: Namespace.Class.Method(args..., callback).</summary>
    internal class Proxy : IHttpHandler
    {
        private readonly Type myType;

        internal Proxy(Type type) { myType = type; }

        public bool IsReusable { get { return false; } }

        public void ProcessRequest(HttpContext context)
        {
            StringBuilder js = new StringBuilder();
            js.AppendFormat("AjaxPro.ns('{0}'); {1} = {{\n", myType.Namespace, myType.FullName);
            List<MethodInfo> methods = new List<MethodInfo>();
            foreach (MethodInfo method in myType.GetMethods())
            {
                if (Attribute.IsDefined(method, typeof(AjaxMethodAttribute))) methods.Add(method);
            }
            for (int i = 0; i < methods.Count; i++)
            {
                StringBuilder names = new StringBuilder();
                List<string> pairs = new List<string>();
                foreach (ParameterInfo p in methods[i].GetParameters())
                {
                    names.Append(p.Name + ", ");
                    pairs.Add("'" + p.Name + "': " + p.Name);
                }
                js.AppendFormat(" {0}: function ({1}callback) {{ return AjaxPro.call('{2}', '{0}', {{{3}}}, callback); }}{4}\n",
                    methods[i].Name, names, Utility.Url(myType), string.Join(", ", pairs.ToArray()), i < methods.Count - 1 ? "," : "");
            }
            js.Append("};\n");
            context.Response.ContentType = "text/javascript";
            context.Response.Write(js.ToString());
        }
    }

    /// <summary>Runs the method on a new instance of its type with the posted JSON arguments.</summary>
    internal class Call : IHttpHandler
    {
        private readonly Type myType;
        private readonly MethodInfo myMethod;

        internal Call(Type type, MethodInfo method)
        {
            myType = type;
            myMethod = method;
        }

        public bool IsReusable { get { return false; } }

        public void ProcessRequest(HttpContext context)
        {
            JavaScriptSerializer json = new JavaScriptSerializer();
            Dictionary<string, object> answer = new Dictionary<string, object>();
            try
            {
                string body = new System.IO.StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                Dictionary<string, object> args = body.Trim().Length == 0 ? new Dictionary<string, object>() : json.Deserialize<Dictionary<string, object>>(body);
                ParameterInfo[] parameters = myMethod.GetParameters();
                object[] values = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    object value;
                    values[i] = args.TryGetValue(parameters[i].Name, out value) && value != null ? Convert.ChangeType(value, parameters[i].ParameterType) : null;
                }
                object target = myMethod.IsStatic ? null : Activator.CreateInstance(myType);
                answer["value"] = ToJson(myMethod.Invoke(target, values));
                answer["error"] = null;
            }
            catch (Exception e)
            {
                Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                answer["value"] = null;
                answer["error"] = new Dictionary<string, object> { { "Message", inner.Message }, { "Type", inner.GetType().FullName } };
            }
            context.Response.ContentType = "application/json";
            context.Response.Write(json.Serialize(answer));
        }

        // A DataTable becomes { Columns: [...], Rows: [{column: value}] }.
        private static object ToJson(object value)
        {
            DataTable table = value as DataTable;
            if (table == null) return value;
            List<string> columns = new List<string>();
            foreach (DataColumn c in table.Columns)
            {
                columns.Add(c.ColumnName);
            }
            List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
            foreach (DataRow r in table.Rows)
            {
                Dictionary<string, string> row = new Dictionary<string, string>();
                foreach (DataColumn c in table.Columns)
                {
                    row[c.ColumnName] = r.IsNull(c) ? null : r[c].ToString();
                }
                rows.Add(row);
            }
            return new Dictionary<string, object> { { "Columns", columns.ToArray() }, { "Rows", rows.ToArray() } };
        }
    }

    internal class SessionCall : Call, IRequiresSessionState
    {
        internal SessionCall(Type type, MethodInfo method) : base(type, method) { }
    }

    internal class ReadSessionCall : Call, IReadOnlySessionState
    {
        internal ReadSessionCall(Type type, MethodInfo method) : base(type, method) { }
    }
}
