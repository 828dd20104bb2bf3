/*
 * Gives access to the CRT settings held in the extended storefront configuration section, with the
 * Configuration object passed on to the base manager.
 */
using System.Configuration;

using Prinerio.Storefront.Connector.Settings;

namespace Prinerio.Storefront.Connector.AX2012CU12.Configuration
{
    public class ExtendedStorefrontConfigurationManager : StorefrontConfigurationManager<IExtendedStorefrontConfiguration>
    {
        public ExtendedStorefrontConfigurationManager(System.Configuration.Configuration configuration) : base(configuration)
        {
        }

        private ICrtConfiguration _crtConfiguration;
        /// <summary>
        /// The first non-null result is cached; a null result is not cached, so the section is
        /// asked again on the next call.
        /// </summary>
        public ICrtConfiguration GetCrtConfiguration()
        {
            return _crtConfiguration ?? (_crtConfiguration = Section.CrtConfiguration);
        }
    }
}
