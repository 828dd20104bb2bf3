/*
 * Adds a "crt" child element to the storefront configuration section and exposes it as
 * ICrtConfiguration, caching the element after the first read that finds one.
 */
using System.Configuration;
using Prinerio.Storefront.Connector.Settings;

namespace Prinerio.Storefront.Connector.AX2012CU12.Configuration
{
    public class ExtendedStorefrontConfigurationSection : StorefrontConfigurationSection, IExtendedStorefrontConfiguration
    {
        private const string CrtConfigurationFieldName = "crt";

        [ConfigurationProperty(CrtConfigurationFieldName)]
        private CrtConfigurationElement CrtConfigurationElement => this[CrtConfigurationFieldName] as CrtConfigurationElement;

        private ICrtConfiguration _crtConfiguration;
        public ICrtConfiguration CrtConfiguration
        {
            get
            {
                // Only a non-null element is cached, so while the lookup yields null every read
                // repeats it.
                if (_crtConfiguration != null)
                {
                    return _crtConfiguration;
                }

                _crtConfiguration = CrtConfigurationElement;
                return _crtConfiguration;
            }
        }
    }
}
