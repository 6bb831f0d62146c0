/*
 * Carries the request body for taking a ticket in a printer's queue. It is a plain property bag
 * with no logic; the RestApiDoc attributes supply its API documentation.
 */
using WebServiceCore.RestApi;

namespace ApiPolaris.Core.Models
{
	[RestApiDoc("Demande de prise de ticket dans la file d'une imprimante")]
	public class PrintTicketDemande
	{
		[RestApiDoc("Clé de l'imprimante physique visée, par exemple \"ip://192.168.1.50:9100\"")]
		public string Cle { get; set; }

		[RestApiDoc("Libellé lisible de l'imprimante, pour l'affichage")]
		public string CleLibelle { get; set; }

		[RestApiDoc("Libellé du poste demandeur, pour l'affichage. Si vide, le nom de la session est utilisé")]
		public string Porteur { get; set; }

		[RestApiDoc("Intitulé du travail d'impression, pour l'affichage")]
		public string Titre { get; set; }

		/// <summary>
		/// Zero selects the default lease. The int itself accepts negatives and values up to
		/// int.MaxValue (about 24.8 days in milliseconds), so this type enforces no range.
		/// </summary>
		[RestApiDoc("Durée de bail souhaitée en millisecondes, ou 0 pour la valeur par défaut")]
		public int TtlMs { get; set; }
	}
}
