/*
 * Stores publisher information in a file named PublisherInfo inside the publisher cache folder
 * InstalledApplications, which Windows shares between apps of the same publisher. Reading returns
 * an open stream or null. Writing serializes the information over the file's previous content.
 * Failures are mostly absorbed: a folder that cannot be reached yields a null file, open errors
 * yield no stream, and serialization errors are swallowed. The exception is that with a debugger
 * attached, a missing or inaccessible folder raises a FileNotFoundException explaining the
 * manifest requirement.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CommonToolkit.Core.DependencyInjection.Factory;
using CommonToolkit.Core.FileSystem;
using CommonToolkit.Core.Serialization;
using PromotionService.Interfaces;
using PromotionService.Models;
using Windows.Storage;

namespace PromotionService.Providers.UWP
{
    internal class PublisherFileWorker : IPublisherFileWorker
    {
        private const string SharedFolderName = "InstalledApplications";
        private const string PublisherInfoFileName = "PublisherInfo";

        private readonly IFileSystemProvider fileSystemProvider = CommonFactory.GetInstance<IFileSystemProvider>();

        /// <summary>
        /// The caller owns the returned stream and must dispose it; PublisherProvider does so in a
        /// using block.
        /// </summary>
        public async Task<Stream> GetPublisherInformationFileStreamAsync()
        {
            Stream result = null;

            var installedApplicationsFile = await this.GetPublisherInformationFileAsync().ConfigureAwait(false);
            if (installedApplicationsFile != null)
            {
                try
                {
                    // Any failure while opening is swallowed, so the caller simply gets null, the
                    // same as when no file is found.
                    result = await installedApplicationsFile.OpenStreamForReadAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // do nothing    
                }
            }

            return result;
        }

        public async Task RewritePublisherInformationAsync(PublisherInformation publisherInformation)
        {
            // A null argument means nothing is written and the file is left as it was.
            if (publisherInformation != null)
            {
                var installedApplicationsFile = await this.GetPublisherInformationFileAsync().ConfigureAwait(false);
                if (installedApplicationsFile != null)
                {
                    Stream fileStream = null;

                    try
                    {
                        // A failure to open for writing is swallowed, and the later null check
                        // then skips serialization.
                        fileStream = await installedApplicationsFile.OpenStreamForWriteAsync().ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        // do nothing
                    }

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

        /// <summary>
        /// Returns null whenever the folder or file cannot be obtained, unless a debugger is
        /// attached, in which case HandleSharedFolderException throws out of the catch block.
        /// </summary>
        private async Task<StorageFile> GetPublisherInformationFileAsync()
        {
            StorageFile result = null;
            StorageFolder installedApplicationsFolder = null;

            try
            {
                // GetPublisherCacheFolder takes the shared folder's name, and the
                // FileNotFoundException caught below is treated as that folder not being declared
                // in the manifest.
                installedApplicationsFolder = ApplicationData.Current.GetPublisherCacheFolder(SharedFolderName);
            }
            catch (FileNotFoundException)
            {
                HandleSharedFolderException();
            }

            try
            {
                if (installedApplicationsFolder != null)
                {
                    // OpenIfExists returns the existing file or creates an empty one, so a first
                    // run reads back a zero-length stream.
                    result = await installedApplicationsFolder.CreateFileAsync(PublisherInfoFileName, CreationCollisionOption.OpenIfExists);
                }
            }
            catch (FileNotFoundException)
            {
                HandleSharedFolderException();
            }
            catch (UnauthorizedAccessException)
            {
                HandleSharedFolderException();
            }
            return result;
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

        /// <summary>
        /// Throws only while a debugger is attached; in any other run it returns normally, so the
        /// caller's result stays null.
        /// </summary>
        private static void HandleSharedFolderException()
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                throw new FileNotFoundException($"You must add shared folder for publisher into manifest of your project. Name of shared folder must be {SharedFolderName}");
            }
        }
    }
}
