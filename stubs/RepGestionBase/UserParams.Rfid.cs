// Stand-in for the missing RepGestionBase library (typed user settings): only the members this back end calls.
using System;
using System.Collections.Generic;

namespace RepGestionBase
{
    public partial class UserParams
    {
        /// <summary>Settings read as objects rather than text (printer settings), by key.</summary>
        public static readonly Dictionary<string, Func<string, object>> ValueTypes = new Dictionary<string, Func<string, object>>
        {
            ["paramsMvtImprimante"] = Port.SerialiseurOption.FromValue,
            ["paramsMvtImprimantep"] = Port.SerialiseurOption.FromValue,
        };
    }
}
