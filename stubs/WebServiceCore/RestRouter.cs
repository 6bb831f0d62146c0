// Stand-in for the missing WebServiceCore library (REST router over HttpListener): only what this back end needs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using EmbeddedHttpServer.Core;
using EmbeddedHttpServer.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RepDaemon.WebService2;
using RepGestionBase;
using TemplateObjet;

namespace WebServiceCore.RestApi
{
    /// <summary>Publishes the [RestApi] methods of IRestAPI classes on /api/{area}/{Class}/{Method}.</summary>
    public class RestRouter
    {
        private class Endpoint
        {
            public string Verb;
            public string[] Segments;
            public MethodInfo Method;
            public string Route => "/" + string.Join("/", Segments);
        }

        private readonly List<Endpoint> endpoints = new List<Endpoint>();
        private readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();
        private HttpListener listener;
        public ReplicationDaemon Daemon { get; }
        public IEnumerable<string> Routes => endpoints.Select(e => (e.Verb ?? "ANY") + " " + e.Route);

        public RestRouter(ReplicationDaemon daemon) { Daemon = daemon; }

        private static readonly string[] Verbs = { "Get", "Post", "Put", "Delete" };

        public void Register(Type type)
        {
            string area = type.Namespace.Substring(type.Namespace.LastIndexOf('.') + 1);
            foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
            {
                var api = m.GetCustomAttribute<RestApiAttribute>();
                var url = m.GetCustomAttribute<UrlAttribute>();
                if (api == null && url == null) continue;
                string prefix = Verbs.FirstOrDefault(v => m.Name.StartsWith(v) && m.Name.Length > v.Length);
                string verb = api?.IntentValue?.ToString() ?? prefix?.ToUpperInvariant();
                string path = url?.Path ?? $"/api/{area}/{type.Name}/{api.Route ?? (prefix == null ? m.Name : m.Name.Substring(prefix.Length))}";
                var e = new Endpoint { Verb = verb, Method = m, Segments = path.Trim('/').Split('/') };
                if (endpoints.Any(o => o.Verb == e.Verb && o.Route.Equals(e.Route, StringComparison.OrdinalIgnoreCase)))
                {
                    Daemon.Logs.Warning("Route {0} {1} déjà publiée, {2}.{3} ignorée", verb, e.Route, type.Name, m.Name);
                    continue;
                }
                endpoints.Add(e);
            }
        }

        public void Listen(string prefix)
        {
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    try { c = await listener.GetContextAsync(); }
                    catch { break; }
                    _ = Task.Run(() => HandleAsync(c));
                }
            });
        }

        public void Stop() => listener?.Close();

        private Endpoint Match(string verb, string[] segments, Dictionary<string, string> values)
        {
            foreach (var e in endpoints)
            {
                if (e.Segments.Length != segments.Length || (e.Verb != null && e.Verb != verb)) continue;
                var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                bool ok = true;
                for (int i = 0; i < segments.Length && ok; i++)
                {
                    if (e.Segments[i].StartsWith("{")) found[e.Segments[i].Trim('{', '}')] = Uri.UnescapeDataString(segments[i]);
                    else ok = e.Segments[i].Equals(segments[i], StringComparison.OrdinalIgnoreCase);
                }
                if (!ok) continue;
                foreach (var kv in found) values[kv.Key] = kv.Value;
                return e;
            }
            return null;
        }

        private async Task HandleAsync(HttpListenerContext c)
        {
            var request = new HttpRequest(c.Request, Daemon.HttpServer);
            var response = new HttpResponse(c.Response, request);
            ContexteReplicateur ctx = null;
            RestCall call = null;
            try
            {
                if (Daemon.HttpServer.Guard.IsBlocked(request.RemoteEndpoint.Address))
                    throw new HttpErrorException(HttpStatusCode.TooManyRequests, "Trop d'échecs, réessayez plus tard", false);
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var e = Match(c.Request.HttpMethod, c.Request.Url.AbsolutePath.Trim('/').Split('/'), values)
                    ?? throw new HttpErrorException(HttpStatusCode.NotFound, "Route inconnue", false);
                var session = WebServiceSession.Resolve(c.Request.Headers["Authorization"], Daemon);
                request.Session = session;
                RestCall.Current = call = new RestCall(Daemon, session);
                CheckAccess(e.Method, session);

                byte[] body;
                using (var ms = new MemoryStream()) { await c.Request.InputStream.CopyToAsync(ms); body = ms.ToArray(); }
                var query = c.Request.QueryString;
                if ((c.Request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded"))
                    query = new NameValueCollection(query) { HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body)) };
                foreach (string k in query) if (k != null && !values.ContainsKey(k)) values[k] = query[k];

                var args = new List<object>();
                foreach (var p in e.Method.GetParameters())
                {
                    var t = p.ParameterType;
                    if (typeof(ContexteMetier).IsAssignableFrom(t)) args.Add(ctx ??= call.NewContext(session));
                    else if (typeof(WebServiceSession).IsAssignableFrom(t)) args.Add(t.IsInstanceOfType(session) ? session : null);
                    else if (t == typeof(HttpRequest)) args.Add(request);
                    else if (t == typeof(HttpResponse)) args.Add(response);
                    else if (typeof(ReplicationDaemon).IsAssignableFrom(t)) args.Add(Daemon);
                    else if (t == typeof(ProgressTraitment)) args.Add((ctx ??= call.NewContext(session)).ProgressTraitment);
                    else if (t == typeof(Stream)) args.Add(new MemoryStream(body));
                    else if (FromBody(p)) args.Add(body.Length == 0 ? Default(p) : FromJson(Encoding.UTF8.GetString(body), t));
                    else args.Add(Bind(p.Name, t, values, p));
                }

                object target = e.Method.IsStatic ? null : Instance(e.Method.DeclaringType);
                object result = e.Method.Invoke(target, args.ToArray());
                if (result is Task task)
                {
                    await task;
                    var rp = task.GetType().GetProperty("Result");
                    result = rp != null && rp.PropertyType.Name != "VoidTaskResult" ? rp.GetValue(task) : null;
                }
                if (!response.Configured) Answer(response, result, e.Method);
            }
            catch (Exception ex)
            {
                while ((ex is TargetInvocationException || ex is AggregateException) && ex.InnerException != null) ex = ex.InnerException;
                if (ex is HttpErrorException he) response.ConfigureResponseString(he.Message, "text/plain; charset=utf-8", he.StatusCode);
                else
                {
                    Daemon.Logs.Error(ex);
                    response.ConfigureResponseString(ex.Message, "text/plain; charset=utf-8", HttpStatusCode.InternalServerError);
                }
            }
            finally { call?.Dispose(); }
            await Send(c, response);
        }

        private static void CheckAccess(MethodInfo m, WebServiceSession session)
        {
            var need = m.GetCustomAttribute<RestApiNeedSessionAttribute>() ?? m.DeclaringType.GetCustomAttribute<RestApiNeedSessionAttribute>();
            bool takesSession = m.GetParameters().Any(p => typeof(WebServiceSession).IsAssignableFrom(p.ParameterType));
            if (session == null && (need?.Options == NeedSessionOptions.Required || (need == null && takesSession)))
                throw new HttpErrorException(HttpStatusCode.Unauthorized, "Session requise", false);
            var rights = m.GetCustomAttributes<RestApiRightAttribute>().Concat(m.DeclaringType.GetCustomAttributes<RestApiRightAttribute>());
            foreach (var r in rights)
                if (session == null || !session.Rights.Contains(r.Right))
                    throw new HttpErrorException(HttpStatusCode.Forbidden, "Droit requis : " + r.Right, false);
        }

        private object Instance(Type t)
        {
            lock (instances)
            {
                if (!instances.TryGetValue(t, out var o)) instances[t] = o = Activator.CreateInstance(t, true);
                return o;
            }
        }

        private static bool FromBody(ParameterInfo p)
        {
            if (p.GetCustomAttribute<RestApiBodyParamAttribute>() != null) return true;
            var a = p.GetCustomAttribute<RestApiParamAttribute>();
            return a != null && a.Location != ParamLocation.Query && a.Location != ParamLocation.Path;
        }

        private static object Default(ParameterInfo p) => p.HasDefaultValue ? p.DefaultValue : Default(p.ParameterType);
        private static object Default(Type t) => t.IsValueType ? Activator.CreateInstance(t) : null;

        private static object FromJson(string text, Type t)
        {
            if (t == typeof(string) && !text.TrimStart().StartsWith("\"")) return text;
            if (t == typeof(string)) try { return JsonConvert.DeserializeObject(text, t); } catch (JsonException) { return text; }
            return JsonConvert.DeserializeObject(text, t);
        }

        /// <summary>A value by name from the route, the query string or the form; a class from fields of the same names.</summary>
        private static object Bind(string name, Type t, Dictionary<string, string> values, ParameterInfo p = null)
        {
            var u = Nullable.GetUnderlyingType(t) ?? t;
            if (values.TryGetValue(name, out var s) && s != null)
                return Convert(s, t);
            if (u.IsClass && u != typeof(string) && !u.IsArray && u.GetConstructor(Type.EmptyTypes) != null)
            {
                var o = Activator.CreateInstance(u);
                bool any = false;
                foreach (var prop in u.GetProperties().Where(x => x.CanWrite))
                    if (values.TryGetValue(prop.Name, out var v)) { prop.SetValue(o, Convert(v, prop.PropertyType)); any = true; }
                foreach (var f in u.GetFields().Where(x => !x.IsInitOnly && !x.IsStatic))
                    if (values.TryGetValue(f.Name, out var v)) { f.SetValue(o, Convert(v, f.FieldType)); any = true; }
                return any || p == null || !p.HasDefaultValue ? o : p.DefaultValue;
            }
            return p != null ? Default(p) : Default(t);
        }

        public static object Convert(string s, Type t)
        {
            var u = Nullable.GetUnderlyingType(t) ?? t;
            if (u == typeof(string)) return s;
            if (s == "" && t != u) return null;
            if (u.IsArray || (u.IsGenericType && typeof(IEnumerable).IsAssignableFrom(u)))
            {
                if (s.TrimStart().StartsWith("[")) return JsonConvert.DeserializeObject(s, t);
                var item = u.IsArray ? u.GetElementType() : u.GetGenericArguments()[0];
                var parts = s.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => Convert(x.Trim(), item)).ToArray();
                var array = Array.CreateInstance(item, parts.Length);
                Array.Copy(parts, array, parts.Length);
                return u.IsArray ? array : Activator.CreateInstance(u, array);
            }
            if (u.IsEnum) return int.TryParse(s, out var n) ? Enum.ToObject(u, n) : Enum.Parse(u, s, true);
            if (u == typeof(bool)) return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            if (u == typeof(DateTime)) return DateTime.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
            if (u == typeof(Guid)) return Guid.Parse(s);
            if (u.IsPrimitive || u == typeof(decimal)) return System.Convert.ChangeType(s, u, System.Globalization.CultureInfo.InvariantCulture);
            return JsonConvert.DeserializeObject(s, t);
        }

        private static void Answer(HttpResponse response, object result, MethodInfo m)
        {
            if (result is RestApiResult r)
            {
                // an error number goes with its message, so the caller can tell the cases apart
                bool error = r.Result.Error != 0;
                response.ConfigureResponseString(error ? JsonConvert.SerializeObject(new { r.Result.Error, r.Message }) : r.Message ?? "",
                    r.Message != null && !error ? "text/plain; charset=utf-8" : "application/json", r.StatusCode);
                return;
            }
            if (result != null && result.GetType().IsGenericType && result.GetType().GetGenericTypeDefinition() == typeof(RestApiResult<>))
            {
                var status = (RestApiResult)result.GetType().GetProperty("Status").GetValue(result);
                if (status != null) { Answer(response, status, m); return; }
                result = result.GetType().GetProperty("Value").GetValue(result);
            }
            string contentType = m.GetCustomAttribute<RestApiAttribute>()?.ContentType;
            if (result is byte[] bytes) response.ConfigureResponseStream(new MemoryStream(bytes), Mime(contentType));
            else if (result is Stream stream) response.ConfigureResponseStream(stream, Mime(contentType));
            else if (result == null && (m.ReturnType == typeof(void) || m.ReturnType == typeof(Task))) response.ConfigureResponse(HttpStatusCode.OK);
            else response.ConfigureResponseString(JsonConvert.SerializeObject(result), "application/json; charset=utf-8", HttpStatusCode.OK);
        }

        private static string Mime(string contentType) => contentType switch
        {
            null or "binary" => "application/octet-stream",
            "pdf" => "application/pdf",
            "image" => "image/png",
            _ => contentType,
        };

        private static async Task Send(HttpListenerContext c, HttpResponse response)
        {
            try
            {
                c.Response.StatusCode = (int)response.Status;
                if (response.Body != null)
                {
                    c.Response.ContentType = response.ContentType;
                    using (response.Body) await response.Body.CopyToAsync(c.Response.OutputStream);
                }
                c.Response.Close();
            }
            catch (Exception) { }
        }
    }
}
