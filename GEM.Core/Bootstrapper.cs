/*
 * Sets up Autofac dependency injection and hands out services from the built container. Initialize
 * creates a builder, lets the subclass add platform registrations, adds the shared ones, then
 * builds. Resolve works only after Initialize has set _container.
 */
using Autofac;
using Gem.Jabber;
using Gem.SQLite.BL.Managers;

namespace Gem.Core
{
    public abstract class Bootstrapper
    {
        public IContainer _container;

        public void Initialize()
        {
            var builder = new ContainerBuilder();
            this.PlatformInitialize(builder);
            this.Initialize(builder);
            _container = builder.Build();
        }

        protected Bootstrapper()
        {
        }

        protected abstract void PlatformInitialize(ContainerBuilder builder);

        private void Initialize(ContainerBuilder builder) 
        {
            builder.RegisterType<DBManager>().InstancePerLifetimeScope();
            // Marked externally owned, so disposing the container leaves the shared singleton
            // alive.
            builder.RegisterInstance(JabberWrapper.Instance).ExternallyOwned();
        }

        public T Resolve<T>(params Autofac.Core.Parameter[] par)
        {
            return _container.Resolve<T>(par);
        }

        public T Resolve<T>()
        {
            return _container.Resolve<T>();
        }
    }
}
