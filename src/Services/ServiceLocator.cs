/*
 * Provides one process-wide registry that maps a type to the service object stored for it.
 */
using System.ComponentModel.Design;

namespace Aggregator.Agent.Services
{
    public sealed class ServiceLocator
    {
        private readonly ServiceContainer Services = new ServiceContainer();

        public static ServiceLocator Instance
        {
            get { return m_instance; }
        }

        public T GetService<T>()
        {
            // The stored object is cast to T, so an object of another type stored under T throws
            // here.
            return (T)Services.GetService(typeof(T));
        }

        public void AddService<T>(object service)
        {
            // The object is registered under typeof(T) rather than under its own runtime type.
            Services.AddService(typeof(T), service);
        }

        private static readonly ServiceLocator m_instance = new ServiceLocator();
    }
}
