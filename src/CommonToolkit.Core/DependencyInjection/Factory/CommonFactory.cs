using System;
using System.Collections.Concurrent;

namespace CommonToolkit.Core.DependencyInjection.Factory
{
    /// <summary>
    /// Binds interfaces to their implementations and hands out one instance of each binding, made on first use.
    /// </summary>
    public static class CommonFactory
    {
        /// <summary>
        /// Each binding is a Lazy, so with concurrent first callers its implementation is still
        /// made only once.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, Lazy<object>> Bindings = new ConcurrentDictionary<Type, Lazy<object>>();

        /// <summary>
        /// Binds <typeparamref name="TInterface"/> to <typeparamref name="TImplementation"/>, replacing an earlier binding.
        /// </summary>
        public static void Bind<TInterface, TImplementation>()
            where TImplementation : TInterface, new()
        {
            // Rebinding swaps in a new Lazy: later calls get a new instance, and holders of the
            // old one keep it.
            Bindings[typeof(TInterface)] = new Lazy<object>(() => new TImplementation());
        }

        /// <summary>
        /// Gets the instance of the binding of <typeparamref name="T"/>.
        /// </summary>
        public static T GetInstance<T>()
        {
            // An unbound type throws KeyNotFoundException instead of returning null.
            return (T)Bindings[typeof(T)].Value;
        }

        /// <summary>
        /// Checks whether the type has a binding.
        /// </summary>
        public static bool IsBindingExist(Type type)
        {
            return Bindings.ContainsKey(type);
        }
    }
}
