// Stand-in for Prism.Ioc (Prism.Core, Prism.Unity): the container abstraction handed to modules,
// passing on to the Unity container.
using System;
using Unity;

namespace Prism.Ioc
{
    /// <summary>
    /// Resolves objects from the application's container.
    /// </summary>
    public interface IContainerProvider
    {
        T Resolve<T>();
    }

    /// <summary>
    /// Handed to RegisterTypes; the program's modules register on the Unity container they get
    /// injected, so nothing more is asked of it.
    /// </summary>
    public interface IContainerRegistry
    {
    }

    /// <summary>
    /// Both sides of the container, as PrismApplication.Container offers them.
    /// </summary>
    public interface IContainerExtension : IContainerProvider, IContainerRegistry
    {
        IUnityContainer Instance { get; }
    }

    /// <summary>
    /// The container extension over a Unity container.
    /// </summary>
    public class UnityContainerExtension : IContainerExtension
    {
        public UnityContainerExtension(IUnityContainer container)
        {
            Instance = container;
        }

        public IUnityContainer Instance { get; }

        public T Resolve<T>()
        {
            return Instance.Resolve<T>();
        }
    }
}
