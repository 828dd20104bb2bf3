/*
 * Operations that catalog and channel staging use against a store, each keyed by the store id
 * string. They cover channel publish status, categories, languages, and the changed-products
 * session (opened by GetSearchCriteria, read by GetProducts, ended by EndReadChangedProducts).
 * They also cover listing status and deleting listings no longer in the catalog.
 */
using Microsoft.Dynamics.Commerce.Runtime.DataModel;
using System.Collections.Generic;
using Microsoft.Dynamics.Commerce.Runtime.Messages;

namespace Prinerio.Storefront.Connector.AX2012CU12.Staging
{
    public interface ICustomPublisher
    {
        void PublishChannel(string storeId);

        void FailChannel(string storeId, string error);

        IEnumerable<CategoryWrapper> GetCategories(string storeId);

        IEnumerable<ListingIdentity> GetDeletions(string storeId);

        IEnumerable<ProductWrapper> GetProducts(string storeId, ReadChangedProductsSession readChangedProductsSession);

        void EndReadChangedProducts(string storeId, ReadChangedProductsSession readChangedProductsSession);

        ReadChangedProductsSession GetSearchCriteria(string storeId);

        IReadOnlyCollection<string> GetLanguages(string storeId);

        void UpdateListingPublishingStatus(string storeId, IEnumerable<ListingPublishStatus> publishStatuses);

        ListingPublishStatus CreatePublishingStatus(long channelRecordId, long catalogId, long listingId, string language, PublishingAction action);

        void DeleteListingsByCompositeIds(string storeId, IReadOnlyCollection<ListingIdentity> ids);
    }
}
