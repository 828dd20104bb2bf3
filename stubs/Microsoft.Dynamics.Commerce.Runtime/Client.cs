// Stand-in for the Commerce Runtime's managers: each read loads the channel database file, each write saves it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Dynamics.Commerce.Runtime.DataModel;
using Microsoft.Dynamics.Commerce.Runtime.Messages;

namespace Microsoft.Dynamics.Commerce.Runtime.Client
{
    public class ChannelManager
    {
        private readonly CommerceRuntime _runtime;

        private ChannelManager(CommerceRuntime runtime)
        {
            _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        }

        public static ChannelManager Create(CommerceRuntime runtime)
        {
            return new ChannelManager(runtime);
        }

        public OnlineChannel GetOnlineChannel(long channelId)
        {
            return _runtime.ReadChannel(channelId);
        }

        public void UpdateOnlineChannelPublishStatus(OnlineChannelPublishStatusType publishStatus, string statusMessage)
        {
            _runtime.Write(database =>
            {
                var channel = database.Channel(_runtime.ChannelId);
                channel.PublishStatus = publishStatus;
                channel.PublishStatusMessage = statusMessage;
            });
        }

        /// <summary>
        /// Adds each property, replacing the one of the same name.
        /// </summary>
        public void UpdateChannelProperties(IEnumerable<ChannelProperty> channelProperties)
        {
            _runtime.Write(database =>
            {
                var properties = database.Channel(_runtime.ChannelId).ChannelProperties;
                foreach (var property in channelProperties)
                {
                    properties.RemoveAll(p => p.Name == property.Name);
                    properties.Add(property);
                }
            });
        }

        public PagedResult<Category> GetChannelCategoryHierarchy(long channelId, QueryResultSettings settings)
        {
            return new PagedResult<Category>(_runtime.ReadChannel(channelId).Categories.Page(settings));
        }

        public ReadOnlyCollection<AttributeCategory> GetChannelCategoryAttributes(QueryResultSettings settings, long categoryId)
        {
            var attributes = _runtime.ReadChannel(_runtime.ChannelId).CategoryAttributes.GetValueOrDefault(categoryId);
            return (attributes ?? new List<AttributeCategory>()).Page(settings);
        }
    }

    public class ProductManager
    {
        private readonly CommerceRuntime _runtime;

        private ProductManager(CommerceRuntime runtime)
        {
            _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        }

        public static ProductManager Create(CommerceRuntime runtime)
        {
            return new ProductManager(runtime);
        }

        public PagedResult<ProductCatalog> GetProductCatalogs(long channelId, QueryResultSettings settings)
        {
            return new PagedResult<ProductCatalog>(_runtime.ReadChannel(channelId).Catalogs.Page(settings));
        }

        /// <summary>
        /// The session counts the channel's products changed after the criteria's token; its next
        /// token is the newest change among them.
        /// </summary>
        public ReadChangedProductsSession BeginReadChangedProducts(ChangedProductsSearchCriteria criteria)
        {
            var startChangeVersion = long.Parse(new string(criteria.SynchronizationToken));
            var changed = _runtime.ReadChannel(_runtime.ChannelId).Products.Where(p => p.ChangeVersion > startChangeVersion).ToArray();
            var nextChangeVersion = changed.Select(p => p.ChangeVersion).DefaultIfEmpty(startChangeVersion).Max();
            return new ReadChangedProductsSession(startChangeVersion, nextChangeVersion, changed.Length);
        }

        public PagedResult<Product> GetChangedProducts(ChangedProductsSearchCriteria criteria, QueryResultSettings settings)
        {
            var session = criteria.Session;
            if (session.IsEnded)
                throw new InvalidOperationException("The read changed products session has ended.");

            var products = _runtime.ReadChannel(_runtime.ChannelId).Products
                .Where(p => p.ChangeVersion > session.StartChangeVersion && p.CatalogIds.Contains(criteria.Context.CatalogId))
                .Select(p => p.Product)
                .Page(settings);
            session.NumberOfProductsRead += products.Count;
            return new PagedResult<Product>(products);
        }

        public void EndReadChangedProducts(ReadChangedProductsSession session)
        {
            session.IsEnded = true;
        }

        /// <summary>
        /// Adds each listing, replacing the row of the same channel, catalog, product and language.
        /// </summary>
        public void UpdateListingPublishingStatus(IEnumerable<ListingPublishStatus> publishStatuses)
        {
            _runtime.Write(database =>
            {
                foreach (var status in publishStatuses)
                {
                    var listings = database.Channel(status.ChannelId).Listings;
                    listings.RemoveAll(l => l.CatalogId == status.CatalogId && l.ProductId == status.ProductId && l.LanguageId == status.LanguageId);
                    listings.Add(status);
                }
            });
        }

        /// <summary>
        /// Returns the ids whose product, or one of its variants, is in the criteria's catalog.
        /// </summary>
        public ReadOnlyCollection<ProductExistenceId> VerifyProductExistence(ProductExistenceCriteria criteria)
        {
            var existing = _runtime.ReadChannel(criteria.ChannelId).Products
                .Where(p => p.CatalogIds.Contains(criteria.CatalogId))
                .SelectMany(p => (p.Product.CompositionInformation?.VariantInformation?.Variants ?? new List<ProductVariant>())
                    .Select(v => v.DistinctProductVariantId)
                    .Append(p.Product.RecordId))
                .ToHashSet();
            return criteria.Ids.Where(id => existing.Contains(id.ProductId)).ToList().AsReadOnly();
        }
    }

    internal static class Paging
    {
        public static ReadOnlyCollection<T> Page<T>(this IEnumerable<T> items, QueryResultSettings settings)
        {
            return items.Skip(settings.Paging.Skip).Take(settings.Paging.Top).ToList().AsReadOnly();
        }
    }
}
