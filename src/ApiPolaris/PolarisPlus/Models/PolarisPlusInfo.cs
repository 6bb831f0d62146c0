/*
 * Holds the result for one store, or one currency total, over one period: summed sales, visits and
 * objective, two data-availability flags, an hourly breakdown and a breakdown by payment code.
 * Callers fill the breakdowns through GetHeure and GetReglement, which create an entry on first
 * use so amounts can be added to it directly. The hours are kept in a fixed 24-slot array and the
 * payments in a dictionary keyed by code. DetailHeures and DetailPaiements copy these out as
 * lists, dropping hours never touched and sorting payments by code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ApiPolaris.PolarisPlus.Models
{
    [Description("Détail par heure")]
    public class PolarisPlusDetailParHeure
    {
        [Description("Heure")]
        public int Heure;

        [Description("Chiffre d'affaires TTC")]
        public decimal CAnetTTC;

        [Description("Quantité d'articles")]
        public int QteArticles;

        [Description("Nombre d'encaissements")]
        public int NbTickets;

        [Description("Nombre de visites, si connu")]
        public int NbVisites;
    }

    [Description("Détail de paiements")]
    public class PolarisPlusDetailPaiements
    {
        [Description("Code du paiement")]
        public string Code;

        [Description("Montant du paiement")]
        public decimal Montant;
    }

    [Description("Information PolarisPlus")]
    public class PolarisPlusInfo
    {
        [Description("Période concernée par ces informations")]
        public PolarisPlusPeriode Periode;

        [Description("Code magasin")]
        public int CodeMagasin;

        [Description("Libellé de la période")]
        public string Libelle;

        [Description("Chiffre d'affaires TTC")]
        public decimal CAnetTTC;

        [Description("Quantité d'articles")]
        public int QteArticles;

        [Description("Nombre d'encaissements")]
        public int NbTickets;

        [Description("Nombre de visites, si connu")]
        public int NbVisites;

        [Description("Objectif")]
        public decimal Objectif;

        [Description("Dispose de données d'objectif sur les périodes demandées")]
        public bool HDObjectif;

        [Description("Dispose de données de passages magasin sur les périodes demandées")]
        public bool HDVisites;


        [Description("Code unique de résultat (CodeMagasin:CodePeriode)")]
        public string Code
        {
            get
            {
                // Store 12 with period code "J" gives "12:J"; with no period it gives "12:".
                // Currency totals have negative store codes, e.g. "-2:J".
                return CodeMagasin.ToString() + ":" + (Periode != null ? Periode.CodePeriode : "");
            }
        }

        /// <summary>
        /// Indexed by hour 0–23; a slot stays null until GetHeure is called for that hour.
        /// </summary>
        private PolarisPlusDetailParHeure[] _ParHeure = new PolarisPlusDetailParHeure[24];

        [Description("Détails par heure")]
        public List<PolarisPlusDetailParHeure> DetailHeures
        {
            get
            {
               // Copies the 24 slots in hour order and keeps only non-null ones, so the list holds
               // just the hours that received data, already sorted by hour.
               return new List<PolarisPlusDetailParHeure>(_ParHeure).FindAll(i => i != null);
            }
        }

        private Dictionary<string, PolarisPlusDetailPaiements> _ParReglement=new Dictionary<string, PolarisPlusDetailPaiements>();

        [Description("Détails par moyen de paiement")]
        public List<PolarisPlusDetailPaiements> DetailPaiements
        {
            get
            {
                List<PolarisPlusDetailPaiements> ret = new List<PolarisPlusDetailPaiements>(_ParReglement.Values);
                // Orders by payment code with string.CompareTo, which compares using the current
                // culture.
                ret.Sort((a, b) => a.Code.CompareTo(b.Code));
                return ret;
            }
        }

        public PolarisPlusDetailParHeure GetHeure(int heure)
        {
            // Folds the hour into the array range, e.g. 25 maps to slot 1; values 0–23 are
            // unchanged.
            heure = heure % 24;
            if (_ParHeure[heure]==null)
            {
                _ParHeure[heure] = new PolarisPlusDetailParHeure() { Heure = heure };
            }
            return _ParHeure[heure];
        }


        public PolarisPlusDetailPaiements GetReglement(string codeReg)
        {
            // Created on first request so repeated rows for the same code add into one entry; a
            // null code is rejected by the dictionary.
            if (!_ParReglement.ContainsKey(codeReg))
            {
                _ParReglement.Add(codeReg, new PolarisPlusDetailPaiements() { Code=codeReg });
            }
            return _ParReglement[codeReg];
        }
    }
}
