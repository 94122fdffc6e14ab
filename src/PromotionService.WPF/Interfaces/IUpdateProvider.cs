/*
 * Declares one asynchronous update operation; the implementing type decides what it updates.
 */
using System.Threading.Tasks;

namespace PromotionService.Interfaces
{
	internal interface IUpdateProvider
	{
		Task UpdateAsync();
	}
}
