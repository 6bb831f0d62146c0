// Stand-in for the missing RepGestionBase library (user settings): only the members this back end calls.
// Settings whose value is an object (printer options, ...) are kept as JSON in "parametres";
// the type that holds such a key names it with [UserParamKey].
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace RepGestionBase
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class UserParamKeyAttribute : Attribute
    {
        public string[] Keys { get; }
        public UserParamKeyAttribute(params string[] keys) { Keys = keys; }
    }

    public partial class UserParams
    {
        private static Dictionary<string, Type> typedKeys;

        /// <summary>The stored JSON as the type named for the key, else the value as read.</summary>
        internal static object Typed(string key, object value)
        {
            typedKeys ??= typeof(UserParams).Assembly.GetTypes()
                .SelectMany(t => t.GetCustomAttributes(typeof(UserParamKeyAttribute), false).Cast<UserParamKeyAttribute>().SelectMany(a => a.Keys).Select(k => (k, t)))
                .ToDictionary(p => p.k, p => p.t, StringComparer.OrdinalIgnoreCase);
            return value is string s && typedKeys.TryGetValue(key, out var type) ? JsonConvert.DeserializeObject(s, type) : value;
        }
    }
}
