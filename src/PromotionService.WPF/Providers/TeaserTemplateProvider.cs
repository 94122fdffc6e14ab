/*
 * Caches each teaser's XAML text in a file named from the teaser id. Reads and writes go to disk
 * only when the teaser's CacheSettings.IsNeedCache is set. A read returns an empty string when
 * caching is off or the file is empty, so an empty result means no cached template. A save
 * replaces the whole file with the Xaml carried by a TeaserResponse. Deletion starts all deletes
 * and waits for them together.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommonToolkit.Core.DependencyInjection.Factory;
using CommonToolkit.Core.Extensions;
using CommonToolkit.Core.FileSystem;
using PromotionService.Models;

namespace PromotionService.Providers
{
    internal static class TeaserTemplateProvider
    {
        private static readonly IFileSystemProvider FileSystemProvider = CommonFactory.GetInstance<IFileSystemProvider>();

        public static async Task DeleteTeaserTemplatesAsync(IEnumerable<Teaser> teasers)
        {
            var tasks = new List<Task>();

            foreach (var teaser in teasers)
            {
                var filePath = MakeFilePath(teaser);
                tasks.Add(FileSystemProvider.DeleteFileAsync(filePath));
            }

            // Waits for every delete to finish; if any fails, the exception is rethrown only after
            // all have completed.
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        public static async Task<string> GetTeaserTemplateAsync(Teaser teaser)
        {
            var xaml = string.Empty;

            if (teaser.CacheSettings.IsNeedCache)
            {
                var filePath = MakeFilePath(teaser);

                // OpenOrCreate leaves an empty file behind on a first read, which then reads back
                // as an empty template.
                using (var fileStream = await FileSystemProvider.OpenFileAsync(filePath, FileMode.OpenOrCreate))
                {
                    // Reads the entire stream as text only when it has content.
                    xaml = (fileStream.Length == 0) ? string.Empty : await fileStream.GetStringAsync();
                }
            }

            return xaml;
        }

        public static async Task SaveTeaserTemplateAsync(TeaserResponse teaser)
        {
            // The caching flag is read from the nested Teaser, the same object whose id names the
            // file.
            if (teaser.Teaser.CacheSettings.IsNeedCache)
            {
                var filePath = MakeFilePath(teaser.Teaser);
                using (var fileStream = await FileSystemProvider.OpenFileAsync(filePath, FileMode.OpenOrCreate))
                {
                    // Empties the file so that none of the previous template remains past the new
                    // content.
                    fileStream.SetLength(0);

                    using (var stringStream = await teaser.Xaml.ToStreamAsync())
                    {
                        // Sizes the file to the new content's length before copying; the copy
                        // starts at position 0 of the freshly opened stream.
                        fileStream.SetLength(stringStream.Length);
                        await stringStream.CopyToAsync(fileStream).ConfigureAwait(false);
                    }
                }
            }
        }

        #region Helpers

        /// <summary>
        /// The teaser id alone decides the file, so teasers sharing an id share one template.
        /// </summary>
        private static string MakeFilePath(Teaser teaser)
        {
            return string.Format(Constants.TeaserXamlPathFormat, teaser.Id);
        }

        #endregion        
    }
}
