/*
 * Campaign status enum with explicit values 0 to 6, so the stored numbers stay the same if members
 * are reordered.
 */
using System.ComponentModel;

namespace ApiPolaris.Mailing.Models
{
	[Description("Statut de campagne")]
	public enum CampaignStatus
	{
		Draft = 0,
		
		Canceled = 1,
		
		Completed = 2,
		
		Ready = 3,
		
		Sending = 4,
		
		Running = 5,
		
		Error = 6
	}
	
}
