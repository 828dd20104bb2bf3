// Stand-in for the connector framework's settings, with the host's channel settings read from appSettings.
using System;
using System.Configuration;

namespace Prinerio.Storefront.Connector.Settings
{
    public interface IChannelConfiguration
    {
        string StoreId { get; }
    }

    public interface ILanguageInformation
    {
        string DefaultLanguage { get; }
    }

    public interface IStorefrontConfiguration
    {
    }

    public class StorefrontConfigurationSection : ConfigurationSection, IStorefrontConfiguration
    {
    }

    public class StorefrontConfigurationManager<T>
    {
        private const string SectionName = "storefront";

        private readonly System.Configuration.Configuration _configuration;

        public StorefrontConfigurationManager(System.Configuration.Configuration configuration)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        }

        public T Section => (T)(object)_configuration.GetSection(SectionName);
    }

    public class AppSettingsChannelConfiguration : IChannelConfiguration, ILanguageInformation
    {
        private readonly KeyValueConfigurationCollection _appSettings;

        public AppSettingsChannelConfiguration(System.Configuration.Configuration configuration)
        {
            _appSettings = configuration?.AppSettings.Settings ?? throw new ArgumentNullException(nameof(configuration));
        }

        public string StoreId => _appSettings["storeId"]?.Value;

        public string DefaultLanguage => _appSettings["defaultLanguage"]?.Value;
    }
}
