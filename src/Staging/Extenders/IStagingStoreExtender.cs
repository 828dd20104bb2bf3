/*
 * Declares one hook that takes only a store DTO and returns a store DTO.
 */
using Prinerio.Storefront.Connector.Common.Catalog;

namespace Prinerio.Storefront.Connector.AX2012CU12.Staging.Extenders
{
    public interface IStagingStoreExtender
    {
        IStoreDto Extend(IStoreDto storeDto);
    }
}
