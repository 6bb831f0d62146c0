/*
 * Plain data shape for one stored resource: path, name, size, two timestamps, directory and
 * archive flags, and ACLHandler access rights.
 */
using EmbeddedHttpServer.Utils;
using System;
using System.ComponentModel;

namespace ApiPolaris.Files.Models
{
    [Description("Détail d'une ressource")]
    public class PolarisResource
    {
        [Description("Chemin complet de la ressource")]
        public string Chemin;

        [Description("Nom de la ressource")]
        public string Nom;

        /// <summary>
        /// Held as a long, so sizes past the Int32 range fit.
        /// </summary>
        [Description("Taille de la ressource")]
        public long Taille;

        [Description("Date de création de la ressource")]
        public DateTime DateCreation;

        [Description("Date de dernière modification de la ressource")]
        public DateTime DateModification;

        [Description("La ressource est un répertoire et contient d'autres fichiers")]
        public bool Repertoire;

        [Description("La ressource est une archive et contient d'autres fichiers")]
        public bool Archive;

        [Description("Droits d'accès")]
        public ACLHandler.AccessRight Droits;
    }
}
