/*
 * Read-only contract for the three integer page sizes used when paging categories, product
 * listings and deleted-listing checks.
 */
using Prinerio.Storefront.Connector.Common.Settings;

namespace Prinerio.Storefront.Connector.AX2012CU12.Configuration
{
    public interface ICrtConfiguration
    {
        int ProductListingPageSize { get; }
        int CategoriesPageSize { get; }
        int DeletedListingsPageSize { get; }
    }
}
