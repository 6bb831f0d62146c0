// Stand-in for the missing LoadResources library: only the members this back end calls.
// No translation resources exist here: texts come back as written.
using System;

namespace LoadResources
{
    public static partial class LoadPack
    {
        public static string Translate(string text) => text;
        public static string StringFormat(string fmt, params object[] args) => string.Format(Translate(fmt), args);
    }

    /// <summary>An exception whose message is translated.</summary>
    public class LException : Exception
    {
        public LException(string message) : base(LoadPack.Translate(message)) { }
    }
}
