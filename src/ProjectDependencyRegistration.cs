/*
 * Registers the connector's implementations with StructureMap. The global container receives
 * nothing, while the module container maps each service interface to its concrete type. The
 * configuration manager is registered as itself, which lets the factory lambda for
 * ICrtConfiguration resolve it from the container and build the configuration by calling
 * GetCrtConfiguration.
 */
namespace Prinerio.Storefront.Connector.AX2012CU12
{
	using Prinerio.Storefront.Connector.AX2012CU12.Configuration;
	using Prinerio.Storefront.Connector.Bootstrapper;
	using Prinerio.Storefront.Connector.Catalog;
	using Prinerio.Storefront.Connector.Common;
	using Prinerio.Storefront.Connector.AX2012CU12.Staging;

	public class ProjectDependencyRegistration : IProjectDependencyRegistration
	{
		public virtual void RegisterDependenciesInGlobalContainer(StructureMap.ConfigurationExpression configuration)
		{
		}

		public virtual void RegisterDependenciesInModuleContainer(RegistrationContext context)
		{
			context.ConfigurationExpression.For<IConnectionFactory>().Use<SqlConnectionFactory>();
			context.ConfigurationExpression.For<ICommerceRuntimeFactory>().Use<CommerceRuntimeFactory>();
			context.ConfigurationExpression.For<IProductListingRepository>().Use<ProductListingRepository>();
			context.ConfigurationExpression.For<ICatalogStaging>().Use<CatalogStaging>();
			context.ConfigurationExpression.For<IChannelStaging>().Use<ChannelStaging>();
			context.ConfigurationExpression.For<ICustomPublisher>().Use<CustomPublisher>();
			context.ConfigurationExpression.For<ExtendedStorefrontConfigurationManager>().Use<ExtendedStorefrontConfigurationManager>();
			// ICrtConfiguration is never built directly; it always comes from the manager
			// registered on the line above, so removing that registration breaks this resolution.
			context.ConfigurationExpression.For<ICrtConfiguration>().Use(c => c.GetInstance<ExtendedStorefrontConfigurationManager>().GetCrtConfiguration());
		}
	}
}
