/*
 * Keeps one JSON file of TeaserState per teaser, named from the teaser id. Reads and saves touch
 * disk only when the teaser's CacheSettings.IsNeedCache is set. Otherwise a read returns a fresh
 * TeaserState and a save is skipped. Deletion starts all deletes and waits for them together.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommonToolkit.Core.DependencyInjection.Factory;
using CommonToolkit.Core.FileSystem;
using CommonToolkit.Core.Serialization;
using PromotionService.Models;

namespace PromotionService.Providers
{
    internal class TeaserStateProvider
    {
        private static readonly IFileSystemProvider FileSystemProvider = CommonFactory.GetInstance<IFileSystemProvider>();
        /// <summary>
        /// One serializer instance is shared by every read and write in this class.
        /// </summary>
        private static readonly JsonSerializer JsonSerializer = new JsonSerializer();

        public static async Task DeleteTeaserStatesAsync(IEnumerable<Teaser> teasers)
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

        public static async Task<TeaserState> GetTeaserStateAsync(Teaser teaser)
        {
            var state = new TeaserState();

            if (teaser.CacheSettings.IsNeedCache)
            {
                var filePath = MakeFilePath(teaser);

                // OpenOrCreate creates an empty file on first access, and the length check turns
                // that into a default state.
                using (var fileStream = await FileSystemProvider.OpenFileAsync(filePath, FileMode.OpenOrCreate))
                {
                    state = (fileStream.Length == 0) ? new TeaserState() : JsonSerializer.Deserialize<TeaserState>(fileStream);
                }
            }

            return state;
        }

        public static async Task SaveTeaserStateAsync(Teaser teaser, TeaserState state)
        {
            if (teaser.CacheSettings.IsNeedCache)
            {
                var filePath = MakeFilePath(teaser);
                using (var fileStream = await FileSystemProvider.OpenFileAsync(filePath, FileMode.OpenOrCreate))
                {
                    // Truncating before writing keeps leftover bytes from an older, longer
                    // document out of the file.
                    fileStream.SetLength(0);
                    JsonSerializer.Serialize(fileStream, state);
                }
            }
        }

        #region Helpers

        private static string MakeFilePath(Teaser teaser)
        {
            // The teaser id alone decides the file, so two teasers with the same id share one
            // state file.
            return string.Format(Constants.TeaserStatePathFormat, teaser.Id);
        }

        #endregion        
    }
}
