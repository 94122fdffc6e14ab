/*
 * Keeps one JSON file of MessageState for each message. The file path comes from the message type
 * and id. Reads and writes touch disk only when the message's CacheSettings.IsNeedCache is set.
 * Otherwise a read returns a fresh MessageState and a save does nothing. Deletion starts one
 * delete per message and waits for all of them together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommonToolkit.Core.DependencyInjection.Factory;
using CommonToolkit.Core.FileSystem;
using CommonToolkit.Core.Serialization;
using PromotionService.Models;

namespace PromotionService.Providers
{
    internal static class MessageStateProvider
    {
        private static readonly IFileSystemProvider FileSystemProvider = CommonFactory.GetInstance<IFileSystemProvider>();
        /// <summary>
        /// One serializer instance is shared by every read and write in this class.
        /// </summary>
        private static readonly JsonSerializer JsonSerializer = new JsonSerializer();

        public static async Task DeleteMessageStatesAsync(IEnumerable<MessageResponse> messages)
        {
            var tasks = new List<Task>();

            // Select is lazy, so an unsupported message type throws from MakeFilePath in the
            // middle of the loop, after earlier deletes have already started.
            foreach (var filePath in messages.Select(MakeFilePath))
            {
                tasks.Add(FileSystemProvider.DeleteFileAsync(filePath));
            }

            // Waits for every delete to finish; if any fails, the exception is rethrown only after
            // all have completed.
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        public static async Task<MessageState> GetMessageStateAsync(MessageResponse message)
        {
            var state = new MessageState();

            if (message.CacheSettings.IsNeedCache)
            {
                var filePath = MakeFilePath(message);

                // OpenOrCreate makes an empty file on first access, which the length check below
                // maps to a default state instead of a deserialization error.
                using (var fileStream = await FileSystemProvider.OpenFileAsync(filePath, FileMode.OpenOrCreate))
                {
                    state = (fileStream.Length == 0) ? new MessageState() : JsonSerializer.Deserialize<MessageState>(fileStream);
                }
            }

            return state;
        }

        public static async Task SaveMessageStateAsync(MessageResponse message, MessageState state)
        {
            if (message.CacheSettings.IsNeedCache)
            {
                var filePath = MakeFilePath(message);
                using (var fileStream = await FileSystemProvider.OpenFileAsync(filePath, FileMode.OpenOrCreate))
                {
                    // Truncating first stops a shorter JSON document from leaving bytes of the
                    // previous, longer one at the end of the file.
                    fileStream.SetLength(0);
                    JsonSerializer.Serialize(fileStream, state);
                }
            }
        }

        #region Helpers

        private static string MakeFilePath(MessageResponse message)
        {
            var pathFormat = string.Empty;
            // The message type picks the format and the id fills it: a Rate message with id 7
            // gives string.Format(Constants.RatePathFormat, 7).
            switch (message.Type)
            {
                case MessageType.Rate:
                    pathFormat = Constants.RatePathFormat;
                    break;
                case MessageType.Update:
                    pathFormat = Constants.UpdatePathFormat;
                    break;
                case MessageType.System:
                    pathFormat = Constants.SystemPathFormat;
                    break;
                default:
                    // Any type other than Rate, Update or System has no storage location and is
                    // rejected.
                    throw new ArgumentOutOfRangeException("Type");
            }

            return string.Format(pathFormat, message.Id);
        }

        #endregion        
    }
}
