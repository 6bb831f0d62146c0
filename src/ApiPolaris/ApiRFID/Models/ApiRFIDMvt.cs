/*
 * Describes stock movement rows for the RFID feeds in two types: ApiRFIDMvtEnt is a movement
 * header and ApiRFIDMvtDet is one of its lines. Each mapped field has an AutoSqlAttribute that
 * gives an SQL expression and a French label. The header reads only {_view_mouvement}. The line
 * reads {_view_mouvementdet} plus the article, modele, critmod and libtaille tables. A line's
 * NoBon holds the same keytlr value as its header's No, so lines can be grouped under their
 * header.
 */
using System;
using System.ComponentModel;
using RepGestionSQL.AutoSql;
using static piu_GestionStock.Metier.Mouvement.MetierMvt;

namespace ApiPolaris.ApiRFID.Models
{
    [Description("Entête de mouvement de stock")]
    public class ApiRFIDMvtEnt : IAutoSql
    {
        /// <summary>
        /// PK = true makes keytlr the key of a header. Lien is nullable, so a header may have no
        /// linked one.
        /// </summary>
        [AutoSqlAttribute("{_view_mouvement}.keytlr", "Numéro du bon", PK = true)]
        public long No;
        [AutoSqlAttribute("{_view_mouvement}.lien", "Lien entre bons")]
        public long? Lien;
        /// <summary>
        /// The low 14 bits of code_ent (16383 is 2^14 - 1) come first, then the higher bits padded
        /// to six digits. The MI pattern puts any minus sign at the end. For example, code_ent = 12
        /// * 16384 + 5 = 196613 gives "5-000012".
        /// </summary>
        [AutoSqlAttribute("FORMAT('%s-%s', {_view_mouvement}.code_ent & 16383, to_char({_view_mouvement}.code_ent >> 14, 'FM000000MI'))", "Numéro imprimé du bon")]
        public string Code;
        [AutoSqlAttribute("{_view_mouvement}.date_mvt", "Date du mouvement")]
        public DateTime DateMouvement;
        /// <summary>
        /// Both kinds come from enums imported from MetierMvt by the using static: typemvt reads
        /// into TypeRealMvt and soustypemvt into TypeUniversalMvt.
        /// </summary>
        [AutoSqlAttribute("{_view_mouvement}.typemvt", "Type de mouvement")]
        public TypeRealMvt TypeMVT;
        [AutoSqlAttribute("{_view_mouvement}.soustypemvt", "Sous type de mouvement")]
        public TypeUniversalMvt SousTypeMVT;
        /// <summary>
        /// NoMagasin is the store number and CodeMagasin its code. The code, the linked store's
        /// number and its code are all nullable, since a movement may have no linked store.
        /// </summary>
        [AutoSqlAttribute("{_view_mouvement}.no_magasin", "Numéro du magasin")]
        public long NoMagasin;
        [AutoSqlAttribute("{_view_mouvement}.code_magasin", "Code du magasin")]
        public int? CodeMagasin;
        [AutoSqlAttribute("{_view_mouvement}.no_magasinlien", "Numéro du magasin lié")]
        public long? NoMagasinLien;
        [AutoSqlAttribute("{_view_mouvement}.code_magasinlien", "Code du magasin lié")]
        public int? CodeMagasinLien;
        [AutoSqlAttribute("{_view_mouvement}.libelle", "Libellé")]
        public string Libelle;
        [AutoSqlAttribute("{_view_mouvement}.tag", "'Tag' de lien")]
        public string Tag;
        /// <summary>
        /// True while part of the movement is still to be received or checked.
        /// </summary>
        [AutoSqlAttribute("{_view_mouvement}.reste", "Reste à réceptionner ou contrôler")]
        public bool Reste;
        [AutoSqlAttribute("{_view_mouvement}.maj", "Etat de mise à jour")]
        public int EtatDeMaj;
        /// <summary>
        /// Set for movements that are recorded without updating the stock.
        /// </summary>
        [AutoSqlAttribute("{_view_mouvement}.isnotmaj", "Mouvement sans mise à jour du stock")]
        public bool IsNotMoveStock;
        [AutoSqlAttribute("{_view_mouvement}.annulation", "Annulé")]
        public bool Annulation;
        [AutoSqlAttribute("{_view_mouvement}.datecreate", "Date de création")]
        public DateTime DateCreation;
        [AutoSqlAttribute("{_view_mouvement}.t_lastmodif", "Date de dernière modification")]
        public DateTime DerniereModification;
    }

    [Description("Ligne de mouvement de stock")]
    public class ApiRFIDMvtDet : IAutoSql
    {
        /// <summary>
        /// The key is the line number no_mvtmagasindet. NoBon is the keytlr of the line's header.
        /// </summary>
        [AutoSqlAttribute("{_view_mouvementdet}.no_mvtmagasindet", "Numéro de ligne", PK = true)]
        public long No;
        [AutoSqlAttribute("{_view_mouvementdet}.keytlr", "Numéro du bon")]
        public long NoBon;
        [AutoSqlAttribute("{_view_mouvementdet}.no_magasin", "Numéro du magasin")]
        public long NoMagasin;
        [AutoSqlAttribute("{_view_mouvementdet}.no_article", "Numéro de l'article")]
        public long NoArticle;
        /// <summary>
        /// NoCritmod, CodeModele, Libelle, Taille and ordre come from the joined product tables,
        /// not from the movement view.
        /// </summary>
        [AutoSqlAttribute("{article}.no_critmod", "Numéro du produit")]
        public long NoCritmod;
        [AutoSqlAttribute("{modele}.code_modele", "Code du modèle")]
        public string CodeModele;
        [AutoSqlAttribute("{critmod}.libelle", "Libellé du produit")]
        public string Libelle;
        [AutoSqlAttribute("{libtaille}.libelle", "Taille")]
        public string Taille;
        /// <summary>
        /// The size's rank, used to sort sizes in their own order rather than by label.
        /// </summary>
        [AutoSqlAttribute("{libtaille}.ordre", "Ordre de la taille")]
        public int ordre;
        /// <summary>
        /// Qte is the quantity moved and QteAttendue the quantity expected, so the two may differ.
        /// </summary>
        [AutoSqlAttribute("{_view_mouvementdet}.qte", "Quantité mouvementée")]
        public int Qte;
        [AutoSqlAttribute("{_view_mouvementdet}.qte_cde", "Quantité attendue")]
        public int QteAttendue;
        [AutoSqlAttribute("{_view_mouvementdet}.reste", "Reste sur la ligne")]
        public bool Reste;
        [AutoSqlAttribute("{_view_mouvementdet}.t_lastmodif", "Date de dernière modification")]
        public DateTime DerniereModification;
        /// <summary>
        /// The four code arrays carry only a Description and no SQL expression. Each can hold
        /// several codes for one line.
        /// </summary>
        [Description("Codes-barres Polaris")]
        public string[] Refs;
        [Description("Gencods fournisseur")]
        public string[] Eans;
        [Description("GTIN Polaris")]
        public string[] GTIN_P;
        [Description("GTIN fournisseur")]
        public string[] GTIN_F;
    }
}
