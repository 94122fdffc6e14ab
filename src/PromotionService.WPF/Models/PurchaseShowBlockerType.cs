/*
 * Has two members, AllIdentifiers and AnyIdentifier, with values zero and one.
 */
namespace PromotionService.Models
{
	public enum PurchaseShowBlockerType
	{
		AllIdentifiers,
		AnyIdentifier
	}
}
