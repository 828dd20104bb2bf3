/*
 * Declares one hook that takes a product kit DTO and the runtime Product, and returns a product
 * kit DTO.
 */
using Prinerio.Storefront.Connector.Common.Catalog;
using Microsoft.Dynamics.Commerce.Runtime.DataModel;

namespace Prinerio.Storefront.Connector.AX2012CU12.Staging.Extenders
{
    public interface IStagingProductKitExtender
    {
        IProductKitDto Extend(IProductKitDto productKitDto, Product product);
    }
}
