/*
 * Defines two data shapes for reporting on the running service. ServiceUsage gathers thread,
 * memory, HTTP, database pool, legacy-connection, replication and process figures into public
 * fields. ServiceIdentity holds licence identifiers. Both are plain field bags with Description
 * attributes for documentation and hold no logic, so whatever code fills them decides every value.
 */
using EmbeddedHttpServer.Core;
using RepGestionSQL;
using System.Collections.Generic;
using RepCommon;
using System.ComponentModel;

namespace ApiPolaris.Core.Models
{
	[Description("Utilisation du système")]
	public class ServiceUsage
	{
		[Description("Nombre de threads physiques total utilisés par le système")]
		public int ActiveThreads;
		[Description("Nombre de threads de travail utilisés par le système")]
		public int WorkerThreads;
		[Description("Nombre de threads utilisés par les opérations E/S")]
		public int IOThreads;
		[Description("Nombre maximal de threads sur le système")]
		public int MaxWorkerThreads;
		[Description("Nombre maximal de threads pour les opérations E/S")]
		public int MaxIOThreads;

		[Description("Statistiques d'utilisation de la bande passante")]
		public IOStatistics HttpIO;

		[Description("Statistiques d'utilisation de la mémoire")]
		public long MemoryUsage;
		[Description("Mémoire totale")]
		public long MemoryTotal;

		[Description("Connexions DB pré-connectée (actives)")]
		public int DbActiveConn;
		[Description("Connexions DB en cours d'utilisation")]
		public int DbUsedConn;
		[Description("Connexions DB simultanée maximum")]
		public int DbMaxConn;
		/// <summary>
		/// This is a long rather than an int, so a running total since startup can pass about 2.1
		/// billion queries without overflowing.
		/// </summary>
		[Description("Nombre de requêtes DB depuis le démarrage")]
		public long DbNbQueries;

		/// <summary>
		/// This field has no initializer, so it stays null until assigned, unlike HttpStates and
		/// Processes below.
		/// </summary>
		[Description("Liste des connexions et leurs états")]
		public List<SqlConnectionsPool.SqlConnectionInfo> ConnectionsInfo;

		[Description("Nombre de connexions classiques en cours")]
		public int NbLegacyConnections;

		[Description("Nombre maximum de connexions classiques simultanées")]
		public int NbMaxLegacyConnections;

		[Description("Nombre de services de réplication actuellement connectés")]
		public int ReplicationServiceConnected;
		[Description("Nombre de services de réplication")]
		public int ReplicationServiceNb;

		[Description("Nombre de sessions HTTP en cours")]
		public int NbHttpSessions;

		/// <summary>
		/// This field starts as an empty list, so entries can be added without a null check. The
		/// same holds for Processes.
		/// </summary>
		[Description("Utilisation du serveur HTTP embarqué")]
		public List<HttpUsage> HttpStates = new List<HttpUsage>();

		[Description("Processus")]
		public List<ProcessInfo> Processes = new List<ProcessInfo>();
	}

	[Description("Information sur le service")]
	public class ServiceIdentity
	{
		[Description("Numéro de série")]
		public string LicenceID;
		[Description("Nom de la licence")]
		public string LicenceName;
	}
}
