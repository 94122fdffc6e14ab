using System.Threading.Tasks;

namespace CommonToolkit.Core.Storage
{
    /// <summary>
    /// Keeps objects in files and values in the application settings.
    /// </summary>
    public interface IStorageProvider
    {
        /// <summary>
        /// Reads an object from a file; a missing file reads as the default value.
        /// </summary>
        Task<T> ReadFromFileAsync<T>(string fileName);

        /// <summary>
        /// Writes an object into a file, replacing its content.
        /// </summary>
        Task WriteToFileAsync<T>(string fileName, T value);

        /// <summary>
        /// Reads a setting; a missing key reads as the default value.
        /// </summary>
        T ReadFromSettings<T>(string key);

        /// <summary>
        /// Writes a setting.
        /// </summary>
        void WriteToSettings<T>(string key, T value);

        /// <summary>
        /// Removes a setting.
        /// </summary>
        void DeleteFromSetting(string key);
    }
}
