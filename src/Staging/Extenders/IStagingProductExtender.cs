/*
 * Declares one hook that takes a product DTO and the runtime Product, and returns a product DTO.
 */
using Prinerio.Storefront.Connector.Common.Catalog;
using Microsoft.Dynamics.Commerce.Runtime.DataModel;

namespace Prinerio.Storefront.Connector.AX2012CU12.Staging.Extenders
{
    public interface IStagingProductExtender
    {
        IProductDto Extend(IProductDto productDto, Product product);
    }
}
