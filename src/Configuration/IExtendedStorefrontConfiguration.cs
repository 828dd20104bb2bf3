/*
 * Combines the storefront and common storefront configuration contracts and adds access to the CRT
 * page-size settings.
 */
using Prinerio.Storefront.Connector.Common.Settings;
using Prinerio.Storefront.Connector.Settings;

namespace Prinerio.Storefront.Connector.AX2012CU12.Configuration
{
    public interface IExtendedStorefrontConfiguration : IStorefrontConfiguration, IStorefrontCommonConfiguration
    {
        ICrtConfiguration CrtConfiguration { get; }
    }
}
