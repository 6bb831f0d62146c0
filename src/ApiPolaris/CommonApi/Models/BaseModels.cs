using APIPolaris.MyAttributes;
using APIPolaris.StockServices.Services.API;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Web;

namespace ApiPolaris.CommonApi.Models
{
	/// <summary>
	/// Values start at 1, so 0 is not a valid selection.
	/// </summary>
	public enum TypeSelectRefs
	{
		[Description("Modèles à préparer")]
		ModelePrepare = 1
	}
	/// <summary>
	/// The lowercase member names are the text values emitted when serialised as names.
	/// </summary>
	public enum TypeSante
	{
		success,  //succés de l'opération
		info,     //message informatif
		warning,  //warning
		danger,   //échec
		rien,     //désactivé
		note      //note
	}
}
