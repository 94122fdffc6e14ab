// Stand-in for Prism's Prism.Ioc: the container that the host application sets, and a plain container for it.
using System;
using System.Collections.Generic;

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        T Resolve<T>();
    }

    public static class ContainerLocator
    {
        public static IContainerProvider Container { get; private set; }

        public static void SetContainerExtension(Func<IContainerProvider> factory)
        {
            Container = factory();
        }
    }

    /// <summary>
    /// Hands out the instances registered in it.
    /// </summary>
    public sealed class Container : IContainerProvider
    {
        private readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        public Container RegisterInstance<T>(T instance)
        {
            this.instances[typeof(T)] = instance;
            return this;
        }

        public T Resolve<T>()
        {
            return (T)this.instances[typeof(T)];
        }
    }
}
