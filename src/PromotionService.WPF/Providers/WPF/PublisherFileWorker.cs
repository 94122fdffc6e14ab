/*
 * Implements the same publisher-information contract over a plain file path. The file is named
 * PublisherInfo, sits in an InstalledApplications folder, and hangs off the parent of the file
 * system provider's LocalStartPath. An empty start path, or one without a parent, gives an empty
 * path, and then reading returns null and writing does nothing. Errors raised while opening the
 * file are not caught here. Serialization errors are swallowed.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CommonToolkit.Core.DependencyInjection.Factory;
using CommonToolkit.Core.FileSystem;
using CommonToolkit.Core.Serialization;
using PromotionService.Interfaces;
using PromotionService.Models;

namespace PromotionService.Providers.WPF
{
    internal class PublisherFileWorker : IPublisherFileWorker
    {
        private const string SharedFolderName = "InstalledApplications";
        private const string PublisherInfoFileName = "PublisherInfo";

        private readonly IFileSystemProvider fileSystemProvider = CommonFactory.GetInstance<IFileSystemProvider>();

        public async Task<Stream> GetPublisherInformationFileStreamAsync()
        {
            Stream fileStream =  null;
            var filePath = this.GetFilePath();

            if (!string.IsNullOrEmpty(filePath))
            {
                // OpenOrCreate means a read on a fresh install creates an empty file, which the
                // caller treats as having no information.
                fileStream = await this.fileSystemProvider.OpenFileAsync(filePath, CommonToolkit.Core.FileSystem.FileMode.OpenOrCreate);
            }

            return fileStream;
        }

        public async Task RewritePublisherInformationAsync(PublisherInformation publisherInformation)
        {
            if (publisherInformation != null)
            {
                var filePath = this.GetFilePath();
                if (!string.IsNullOrEmpty(filePath))
                {
                    // Any exception from opening propagates to the caller, because this call has
                    // no try block.
                    var fileStream = await this.fileSystemProvider.OpenFileAsync(filePath, CommonToolkit.Core.FileSystem.FileMode.OpenOrCreate);

                    if (fileStream != null)
                    {
                        using (fileStream)
                        {
                            this.Serialize(fileStream, publisherInformation);
                        }
                    }
                }
            }
        }

        private void Serialize(Stream fileStream, PublisherInformation publisherInformation)
        {
            try
            {
                // Truncating first keeps leftover bytes from a longer earlier document out of the
                // file.
                fileStream.SetLength(0);

                var serializer = new JsonSerializer
                {
                    KnownTypes = { typeof(InstalledApplication) },
                };

                serializer.Serialize(fileStream, publisherInformation);
            }
            catch (Exception)
            {
                // do nothing
            }
        }

        private string GetFilePath()
        {
            var result = string.Empty;

            if (!string.IsNullOrEmpty(this.fileSystemProvider.LocalStartPath))
            {
                // GetDirectoryName takes one level off the start path: "C:\App\Local" gives
                // "C:\App", so the result is "C:\App\InstalledApplications\PublisherInfo"; with a
                // trailing separator, "C:\App\Local\" gives "C:\App\Local" instead.
                var directory = Path.GetDirectoryName(this.fileSystemProvider.LocalStartPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    result = Path.Combine(directory, SharedFolderName, PublisherInfoFileName);
                }
            }

            // An empty string tells both callers that no location could be derived.
            return result;
        }
    }
}
