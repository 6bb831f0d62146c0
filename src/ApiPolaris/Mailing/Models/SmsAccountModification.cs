/*
 * Holds the request body for changing the SMS account: one default sender name that the account
 * update forwards.
 */
using System.ComponentModel;

namespace ApiPolaris.Mailing.Models
{
    [Description("Classe de modification de compte SMS")]
    public class SmsAccountModification
    {
        [Description("Expéditeur par défaut")]
        public string SenderNameForSMS { get; set; }
    }
}
