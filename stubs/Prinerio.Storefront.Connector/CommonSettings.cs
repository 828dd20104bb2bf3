// Stand-in for the connector framework's common settings.
using System.Configuration;

namespace Prinerio.Storefront.Connector.Common.Settings
{
    public interface IStorefrontCommonConfiguration
    {
    }

    public class StorefrontCommonConfigurationElement : ConfigurationElement
    {
    }

    public interface IDatabaseStagingSettings
    {
    }

    public class DatabaseStagingSettings : IDatabaseStagingSettings
    {
    }
}
