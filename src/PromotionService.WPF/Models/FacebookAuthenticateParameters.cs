/*
 * A plain holder of an application id and secret for IAuthenticateParameters; not a data contract.
 */
using System;
using PromotionService.Interfaces;

namespace PromotionService.Models
{
	public class FacebookAuthenticateParameters : IAuthenticateParameters
	{
		public string ApplicationId { get; set; }
		public string ApplicationSecret { get; set; }
	}
}
