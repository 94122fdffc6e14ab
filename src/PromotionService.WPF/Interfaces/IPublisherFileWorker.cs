/*
 * Declares asynchronous writing of a PublisherInformation model and reading the stored data back
 * as a Stream.
 */
using System.IO;
using System.Threading.Tasks;
using PromotionService.Models;

namespace PromotionService.Interfaces
{
	internal interface IPublisherFileWorker
	{
		Task RewritePublisherInformationAsync(PublisherInformation publisherInformation);

		Task<Stream> GetPublisherInformationFileStreamAsync();
	}
}
