/*
 * Exposes three integer page sizes from a configuration element, each read through the base
 * element's indexer under its attribute name and cast to int, and serves them through
 * ICrtConfiguration.
 */
using System.Configuration;
using Prinerio.Storefront.Connector.Common.Settings;

namespace Prinerio.Storefront.Connector.AX2012CU12.Configuration
{
    public class CrtConfigurationElement : StorefrontCommonConfigurationElement, ICrtConfiguration
    {
        private const string ProductListingPageSizeFieldName = "productListingPageSize";
        private const string CategoriesPageSizeFieldName = "categoriesPageSize";
        private const string DeletedListingsPageSizeFieldName = "deletedListingsPageSize";

        /// <summary>
        /// The ConfigurationProperty attribute on the getter registers the key, and the cast to int
        /// assumes the stored value for that key is an int.
        /// </summary>
        [ConfigurationProperty(ProductListingPageSizeFieldName)]
        public int ProductListingPageSize => (int)this[ProductListingPageSizeFieldName];

        [ConfigurationProperty(CategoriesPageSizeFieldName)]
        public int CategoriesPageSize => (int)this[CategoriesPageSizeFieldName];

        [ConfigurationProperty(DeletedListingsPageSizeFieldName)]
        public int DeletedListingsPageSize => (int)this[DeletedListingsPageSizeFieldName];
    }
}
