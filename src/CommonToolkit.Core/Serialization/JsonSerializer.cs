using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;

namespace CommonToolkit.Core.Serialization
{
    /// <summary>
    /// Writes and reads data contracts as JSON.
    /// </summary>
    public class JsonSerializer
    {
        /// <summary>
        /// Gets the types that may stand where a member declares a base type.
        /// </summary>
        public List<Type> KnownTypes { get; } = new List<Type>();

        /// <summary>
        /// Writes the object into the stream.
        /// </summary>
        public void Serialize(Stream stream, object value)
        {
            // A null value has no runtime type and is written as object; otherwise the runtime
            // type is used, so members of a derived type are written too.
            new DataContractJsonSerializer(value?.GetType() ?? typeof(object), this.KnownTypes).WriteObject(stream, value);
        }

        /// <summary>
        /// Reads an object from the stream.
        /// </summary>
        public T Deserialize<T>(Stream stream)
        {
            return (T)new DataContractJsonSerializer(typeof(T), this.KnownTypes).ReadObject(stream);
        }
    }
}
