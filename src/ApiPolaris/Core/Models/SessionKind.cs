/*
 * Kinds of session: API is explicitly 0, and User, LegacyTA and LegacyRep follow as 1, 2 and 3.
 */
using System.ComponentModel;

namespace ApiPolaris.Core.Models
{
    public enum SessionKind
    {
        [Description("API")]
        API = 0,
        [Description("Session utilisateur")]
        User,
        [Description("Session utilisateur classique")]
        LegacyTA,
        [Description("Session de réplication")]
        LegacyRep,
    }
}
