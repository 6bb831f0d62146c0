/*
 * REST API data object for an SMS campaign, with a RestApiDoc description on each property. The
 * empty constructor leaves counters at zero, dates at DateTime.MinValue and Status at Draft until
 * a caller fills them.
 */
using System;
using WebServiceCore.RestApi;

namespace ApiPolaris.Mailing.Models
{
	[RestApiDoc("Campagne SMS")]
	public class CampaignSMS
	{
		public CampaignSMS()
		{
			
		}
		
		[RestApiDoc("Identifiant de la campagne")]
		public int Id { get; set; }
	
	    [RestApiDoc("Nom de la campagne")]
	    public string Name { get; set; }
	    
	    [RestApiDoc("Date de la campagne")]
	    public DateTime CreationDate { get; set; }
	    
	    [RestApiDoc("Date de la campagne")]
	    public DateTime PlannedDate { get; set; }
	    
	    [RestApiDoc("Date de la campagne")]
	    public DateTime SendDate { get; set; }
	    
	    [RestApiDoc("Coût de la campagne")]
	    public int CreditUsed { get; set; }
	    
	    [RestApiDoc("La campagne est une campagne publicitaire")]
	    public bool isAdvertising { get; set; }
	    
	    /// <summary>
	    /// CampaignStatus sets its numeric values explicitly, so the number carried here does not
	    /// depend on member order.
	    /// </summary>
	    [RestApiDoc("Statut de la campagne")]
	    public CampaignStatus Status { get; set; }
	    
	    [RestApiDoc("Nombre de destinataires")]
	    public int TotalRecipients { get; set; }
	    
	    /// <summary>
	    /// The filtered and per-status counts break recipients down by outcome. Nothing in this
	    /// class checks that they add up to TotalRecipients.
	    /// </summary>
	    [RestApiDoc("Destinataire filtré avant envoi (numéros invalides)")]
	    public int StatusFilteredInvalid { get; set; }
	    
	    [RestApiDoc("Destinataire filtré avant envoi (numéros bloqués)")]
	    public int StatusFilteredBlocked { get; set; }
	    
	    [RestApiDoc("Nombre de SMS délivrés")]
	    public int StatusDelivered { get; set; }
	    
	    [RestApiDoc("Nombre de SMS en attente d'envoi")]
	    public int StatusWaiting { get; set; }
	    
	    [RestApiDoc("Nombre de SMS en cours d'envoi")]
	    public int StatusSending { get; set; }
	    
	    [RestApiDoc("Nombre de SMS qui n'ont pas pu être remis dans le délai imparti")]
	    public int StatusExpired { get; set; }
	    
	    [RestApiDoc("Nombre de SMS non remis (erreur)")]
	    public int StatusFailed { get; set; }
		
		
	}
	
}
