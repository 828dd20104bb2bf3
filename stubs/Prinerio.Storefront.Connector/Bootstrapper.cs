// Stand-in for the connector framework's bootstrapper: how the host hands a module its containers.
using System;
using StructureMap;

namespace Prinerio.Storefront.Connector.Bootstrapper
{
    public interface IProjectDependencyRegistration
    {
        void RegisterDependenciesInGlobalContainer(ConfigurationExpression configuration);

        void RegisterDependenciesInModuleContainer(RegistrationContext context);
    }

    public class RegistrationContext
    {
        public RegistrationContext(ConfigurationExpression configurationExpression)
        {
            ConfigurationExpression = configurationExpression ?? throw new ArgumentNullException(nameof(configurationExpression));
        }

        public ConfigurationExpression ConfigurationExpression { get; }
    }
}
