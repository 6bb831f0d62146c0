// Stand-in for the missing piu_Clients library: only the members this back end calls.
using System;
using System.Collections.Generic;
using System.Net;
using EmbeddedHttpServer.Exceptions;
using RepGestionBase;
using static piu_Systeme.MetaCentral;

namespace piu_Clients
{
    public partial class MetierClient
    {
        /// <summary>A customer account as exchanged with the central (table membre).</summary>
        public class Client
        {
            public long? NoMembre; public string Civilite, Nom, Prenom, Mail, Telephone, Mobile, Adresse, CodePostal, Ville, Pays;
            public DateTime? DateNaissance; public long? NoMagasin; public bool? OptinMail, OptinSms; public DateTime? DerniereModification;

            private static Client From(MetierClient m) => new Client
            {
                NoMembre = m.No, Civilite = m.Civilite, Nom = m.Nom, Prenom = m.Prenom, Mail = m.Mail, Telephone = m.Telephone, Mobile = m.Mobile, Adresse = m.Adresse,
                CodePostal = m.CodePostal, Ville = m.Ville, Pays = m.Pays, DateNaissance = m.DateNaissance, NoMagasin = m.NoMagasin, OptinMail = m.OptinMail,
                OptinSms = m.OptinSms, DerniereModification = m.DerniereModification
            };

            /// <summary>Accounts changed after (DateRef, NoMembre), in that order, at most <paramref name="limit"/>.</summary>
            public static List<Client> GetClients(ContexteMetier ctx, MetaComportement meta, DateTime? dateRef, long? noMembre, int limit)
            {
                var list = new List<Client>();
                using var cmd = ctx.Command("SELECT " + Colonnes + " FROM membre WHERE quarantaine = 0 AND ({0}::timestamp IS NULL OR (t_lastmodif, no_membre) > ({0}, {1})) AND ({0}::timestamp IS NOT NULL OR no_membre > {1}) ORDER BY t_lastmodif, no_membre LIMIT {2}",
                    dateRef, noMembre ?? 0, limit);
                using var r = cmd.ExecuteReader();
                var row = new DataVega(r);
                while (r.Read())
                {
                    var m = new MetierClient();
                    m.Lire(row);
                    list.Add(From(m));
                }
                return list;
            }

            /// <summary>The account of a number (changed since DateRef when given).</summary>
            public static Client GetClient(ContexteMetier ctx, MetaComportement meta, DateTime? dateRef, long? noMembre)
            {
                var m = LoadFromClient(ctx, noMembre ?? 0);
                if (m.IsCreation() || m.Quarantaine != 0 || (dateRef != null && m.DerniereModification < dateRef))
                    throw new HttpErrorException(HttpStatusCode.NotFound, "Client introuvable : " + noMembre, false);
                return From(m);
            }

            public static void Importation(ContexteMetier ctx, MetaComportement meta, List<Client> clients, object options, bool majSiExiste)
            {
                foreach (var c in clients ?? new List<Client>()) Importation(ctx, meta, c, options, majSiExiste);
            }

            /// <summary>Updates the account of that number (when <paramref name="majSiExiste"/>) or creates one in the client's
            /// store (the central's store by default); an account needs a name or an e-mail.</summary>
            public static void Importation(ContexteMetier ctx, MetaComportement meta, Client c, object options, bool majSiExiste)
            {
                if (c == null || (string.IsNullOrWhiteSpace(c.Nom) && string.IsNullOrWhiteSpace(c.Mail)))
                    throw new HttpErrorException(HttpStatusCode.BadRequest, "Client sans nom ni e-mail", false);
                var m = c.NoMembre != null ? LoadFromClient(ctx, c.NoMembre.Value) : new MetierClient();
                if (!m.IsCreation() && !majSiExiste) return;
                m.Civilite = c.Civilite; m.Nom = c.Nom; m.Prenom = c.Prenom; m.Mail = c.Mail; m.Telephone = c.Telephone; m.Mobile = c.Mobile; m.Adresse = c.Adresse;
                m.CodePostal = c.CodePostal; m.Ville = c.Ville; m.Pays = c.Pays; m.DateNaissance = c.DateNaissance; m.OptinMail = c.OptinMail; m.OptinSms = c.OptinSms;
                m.NoMagasin = c.NoMagasin ?? m.NoMagasin ?? meta.NoMagasin;
                m.Sauvegarde(ctx);
                c.NoMembre = m.No;
            }
        }
    }
}
