// Stand-in for the missing logger library: only the members this back end calls.
using System;
using System.Security.Cryptography;
using System.Text;

namespace logger
{
    public enum LogLevel { DEBUG, INFO, AUDIT, WARNING, ERROR }

    /// <summary>One line of the tamper-proof (NF525) audit log, signed with the line before it.</summary>
    public class LigneAuditNF525
    {
        public int ID { get; set; }
        public int Operation { get; set; }
        public string Descriptif { get; set; }
        public DateTime Horodatage { get; set; }
        public string Informations { get; set; }
        public string Notes { get; set; }
        public string Utilisateur { get; set; }
        public string Terminal { get; set; }
        public bool ReportSignature { get; set; }
        public string DerniereSignature { get; set; }
        public string Signature { get; set; }

        public string ComputeSignature()
        {
            string text = $"{ID}|{Operation}|{Descriptif}|{Horodatage:O}|{Informations}|{Utilisateur}|{Terminal}|{DerniereSignature}";
            return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        }

        public bool VerifierSignature() => Signature == ComputeSignature();
    }
}
