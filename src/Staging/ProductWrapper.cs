/*
 * Pairs a product read from a changed-products session with the channel and catalog it was read
 * for.
 */
using Microsoft.Dynamics.Commerce.Runtime.DataModel;

namespace Prinerio.Storefront.Connector.AX2012CU12.Staging
{
    public class ProductWrapper
    {
        public Product Product { get; set; }
        public long CatalogId { get; set; }
        public long ChannelId { get; set; }
    }
}
