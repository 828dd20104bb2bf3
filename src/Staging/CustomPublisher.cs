/*
 * Reads a channel's category tree, changed products, catalogs, languages and deleted listings from
 * the Commerce Runtime, and writes back the channel publish status, the listing publish status and
 * the sync token. Each public method takes the channel id as a decimal string and parses it with
 * long.Parse. Each runtime call builds a new ChannelManager or ProductManager over the runtime the
 * factory returns for that channel. A product read runs as a session: GetSearchCriteria opens it,
 * GetProducts pages through it, and EndReadChangedProducts saves the next token and then closes
 * it. Deleted listings are found by reading published listings from SQL and asking the product
 * manager which still exist.
 */
using Prinerio.Storefront.Connector.AX2012CU12.Configuration;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Microsoft.Dynamics.Commerce.Runtime;
using Microsoft.Dynamics.Commerce.Runtime.Client;
using Microsoft.Dynamics.Commerce.Runtime.DataModel;
using Microsoft.Dynamics.Commerce.Runtime.Messages;

namespace Prinerio.Storefront.Connector.AX2012CU12.Staging
{
    public class CustomPublisher : ICustomPublisher
    {
        /// <summary>
        /// Channel property name under which the next synchronization token is saved and later read
        /// back by GetSearchCriteria.
        /// </summary>
        private const string KeySyncAnchor = "SyncAnchor";
        /// <summary>
        /// Name of the connection-string entry used by both stored-procedure calls.
        /// </summary>
        public static readonly string CommerceRuntimeConnectionStringName = "CommerceRuntimeConnectionString";

        private readonly ICommerceRuntimeFactory _commerceRuntimeFactory;
        private readonly System.Configuration.Configuration _configuration;
        private readonly ICrtConfiguration _crtConfiguration;

        public CustomPublisher(ICommerceRuntimeFactory commerceRuntimeFactory, System.Configuration.Configuration configuration, ICrtConfiguration crtConfiguration)
        {
            _commerceRuntimeFactory = commerceRuntimeFactory;
            _configuration = configuration;
            _crtConfiguration = crtConfiguration;
        }

        /// <summary>
        /// GetProducts requests a single page of catalogs of this size.
        /// </summary>
        protected virtual int CatalogPageSize => 1000;

        /// <summary>
        /// Iterator: runtime calls happen only as the caller enumerates. Each category is yielded
        /// only after all of its attribute pages are read. A loop stops when a page holds fewer
        /// items than Top. With CategoriesPageSize 100, a page of 100 leads to a request at Skip
        /// 100, while a page of 37 ends the loop. A last page that is exactly full costs one more
        /// request, which comes back empty.
        /// </summary>
        public virtual IEnumerable<CategoryWrapper> GetCategories(string storeId)
        {
            var channelId = long.Parse(storeId);
            var paging = new PagingInfo() { Top = _crtConfiguration.CategoriesPageSize, Skip = 0 };
            var getCategoriesCriteria = new QueryResultSettings(paging);
            IEnumerable<Category> currentPageCategories;
            do
            {
                currentPageCategories = GetCategoriesInternal(channelId, getCategoriesCriteria).Results;
                foreach (var category in currentPageCategories)
                {
                    var categoryWrapper = new CategoryWrapper { Category = category, AttributeCategories = new List<AttributeCategory>() };
                    // A new settings object is made for each category, so attribute paging
                    // restarts at Skip 0 and the outer category paging is not touched.
                    var categoryAttributesCriteria = new QueryResultSettings(new PagingInfo() { Top = _crtConfiguration.CategoriesPageSize, Skip = 0 });

                    ReadOnlyCollection<AttributeCategory> attributeCategories;
                    do
                    {
                        attributeCategories = GetAttributes(channelId, category.RecordId, categoryAttributesCriteria);
                        categoryWrapper.AttributeCategories.AddRange(attributeCategories);
                        // Attribute paging steps by CategoriesPageSize as well.
                        categoryAttributesCriteria.Paging.Skip += _crtConfiguration.CategoriesPageSize;
                    } while (attributeCategories.Count == categoryAttributesCriteria.Paging.Top);
                    yield return categoryWrapper;
                }

                getCategoriesCriteria.Paging.Skip += _crtConfiguration.CategoriesPageSize;
            } while (currentPageCategories.Count() == getCategoriesCriteria.Paging.Top);
        }

        /// <summary>
        /// Throws unless the channel's publish status is Succeeded or PartiallySucceeded. A
        /// PartiallySucceeded status is then set to Succeeded with no message.
        /// </summary>
        public virtual void PublishChannel(string storeId)
        {
            var channelId = long.Parse(storeId);
            var status = GetOnlineChannelPublishStatus(channelId);
            if (status != OnlineChannelPublishStatusType.Succeeded && status != OnlineChannelPublishStatusType.PartiallySucceeded)
                throw new Exception(String.Format("Can not proceed to catalog publishing because channel has not been published successfully. Channel publishing status: {0}.", status));

            if (status != OnlineChannelPublishStatusType.Succeeded)
                SetOnlineChannelPublishStatus(channelId, OnlineChannelPublishStatusType.Succeeded, null);
        }

        /// <summary>
        /// Records FailedQueueing for the channel, with the error text as the status message.
        /// </summary>
        public virtual void FailChannel(string storeId, string error)
        {
            var channelId = long.Parse(storeId);
            SetOnlineChannelPublishStatus(channelId, OnlineChannelPublishStatusType.FailedQueueing, error);
        }

        public virtual void UpdateListingPublishingStatus(string storeId, IEnumerable<ListingPublishStatus> publishStatuses)
        {
            var channelId = long.Parse(storeId);
            GetProductManager(channelId).UpdateListingPublishingStatus(publishStatuses);
        }

        protected virtual PagedResult<Category> GetCategoriesInternal(long channelId, QueryResultSettings getCategoriesCriteria)
        {
            return GetChannelManager(channelId).GetChannelCategoryHierarchy(channelId, getCategoriesCriteria);
        }

        protected virtual ReadOnlyCollection<AttributeCategory> GetAttributes(long channelId, long categoryId, QueryResultSettings categoryAttributesCriteria)
        {
            return GetChannelManager(channelId).GetChannelCategoryAttributes(categoryAttributesCriteria, categoryId);
        }

        protected virtual OnlineChannelPublishStatusType GetOnlineChannelPublishStatus(long channelId)
        {
            return GetChannelManager(channelId).GetOnlineChannel(channelId).PublishStatus;
        }

        /// <summary>
        /// The update call takes no channel id, so which channel changes depends on the runtime
        /// obtained for channelId.
        /// </summary>
        protected virtual void SetOnlineChannelPublishStatus(long channelId, OnlineChannelPublishStatusType publishStatus, string statusMessage)
        {
            GetChannelManager(channelId).UpdateOnlineChannelPublishStatus(publishStatus, statusMessage);
        }

        /// <summary>
        /// Returns the language ids of the channel's languages as an array, in the order the
        /// channel lists them.
        /// </summary>
        public virtual IReadOnlyCollection<string> GetLanguages(string storeId)
        {
            var channelId = long.Parse(storeId);

            var channel = GetChannelManager(channelId).GetOnlineChannel(channelId);

            return channel.ChannelLanguages.Select(x => x.LanguageId).ToArray();
        }

        protected virtual IReadOnlyCollection<ProductCatalog> GetCatalogs(long channelId, QueryResultSettings catalogsQuerySettings)
        {
            return GetProductManager(channelId).GetProductCatalogs(channelId, catalogsQuerySettings).Results;
        }

        public virtual void EndReadChangedProducts(string storeId, ReadChangedProductsSession readChangedProductsSession)
        {
            var channelId = long.Parse(storeId);
            var productManager = GetProductManager(channelId);
            var channelManager = GetChannelManager(channelId);

            //We should not complete the session until we have stored the New token in the channel properties. This way if
            //there is an error in updating the new token, the process would fail and we can pick the changes again as we
            //won't be considering the new token without properly updating in the channel node

            //Save the new token
            ChannelProperty newToken = new ChannelProperty() { Name = KeySyncAnchor, Value = new string(readChangedProductsSession.NextSynchronizationToken) };
            // The session's next token is a char array and is copied into a new string for the
            // property value.
            channelManager.UpdateChannelProperties(new ChannelProperty[] { newToken });

            //End the session
            productManager.EndReadChangedProducts(readChangedProductsSession);
        }

        protected virtual ReadOnlyCollection<Product> GetReadChangedProducts(long channelId, ChangedProductsSearchCriteria changedProductsSearchCriteria, QueryResultSettings queryResultSettings)
        {
            return GetProductManager(channelId).GetChangedProducts(changedProductsSearchCriteria, queryResultSettings).Results;
        }

        /// <summary>
        /// Opens a changed-products read session. It starts from the token saved under SyncAnchor
        /// or, when none is saved, from a token built from a new empty anchor set with argument 0.
        /// The session it returns is the one that GetProducts and EndReadChangedProducts take.
        /// </summary>
        public virtual ReadChangedProductsSession GetSearchCriteria(string storeId)
        {
            var channelId = long.Parse(storeId);

            var channel = GetChannelManager(channelId).GetOnlineChannel(channelId);

            // SingleOrDefault throws if the channel holds more than one SyncAnchor property.
            var syncTokenProperty = channel.ChannelProperties.SingleOrDefault(p => p.Name == KeySyncAnchor);
            char[] startSynchronizationToken;
            if (syncTokenProperty == null)
            {
                startSynchronizationToken = ProductChangeTrackingAnchorSet.GetSynchronizationTokenFromAnchorSet(new ProductChangeTrackingAnchorSet(), 0);
            }
            else
            {
                startSynchronizationToken = syncTokenProperty.Value.ToCharArray();
            }

            var changedProductsSearchCriteria = new ChangedProductsSearchCriteria()
            {
                Context = new ProjectionDomain()
                {
                    ChannelId = channelId
                },
                SynchronizationToken = startSynchronizationToken
            };

            return GetProductManager(channelId).BeginReadChangedProducts(changedProductsSearchCriteria);
        }

        public virtual IEnumerable<ProductWrapper> GetProducts(string storeId, ReadChangedProductsSession readChangedProductsSession)
        {
            var channelId = long.Parse(storeId);

            var catalogsQuerySettings = new QueryResultSettings(new PagingInfo { Top = CatalogPageSize, Skip = 0 });
            // GetCatalogs runs here, but the Select is deferred until the catalog loop enumerates
            // it.
            IEnumerable<long> catalogIds =
                GetCatalogs(channelId, catalogsQuerySettings).Select(productCatalog => productCatalog.RecordId);

            var searchCriteria = new ChangedProductsSearchCriteria()
            {
                Context = new ProjectionDomain()
                {
                    ChannelId = channelId
                },
                Session = readChangedProductsSession
            };

            var productsQuerySettings = new QueryResultSettings(new PagingInfo(_crtConfiguration.ProductListingPageSize, 0));

            // When the session reports no changed products, nothing is requested and the sequence
            // is empty.
            if (searchCriteria.Session.TotalNumberOfProducts > 0)
            {
                foreach (long productCatalogId in catalogIds)
                {
                    searchCriteria.Context.CatalogId = productCatalogId;
                    // The same session is reused for every catalog, with its read count reset
                    // before each catalog's pages.
                    searchCriteria.Session.ResetNumberOfProductsRead();

                    int skip = 0;
                    do
                    {
                        productsQuerySettings.Paging.Skip = skip;

                        var products = GetReadChangedProducts(channelId, searchCriteria, productsQuerySettings);

                        foreach (var product in products)
                        {
                            yield return new ProductWrapper()
                            {
                                Product = product,
                                ChannelId = channelId,
                                CatalogId = productCatalogId
                            };
                        }
                        // Paging stops once skip reaches the session total, not when a page comes
                        // back short. For example, with a page size of 500 and 1200 total
                        // products, each catalog is read at Skip 0, 500 and 1000.
                        skip = productsQuerySettings.Paging.Skip + productsQuerySettings.Paging.Top;
                    } while (skip < searchCriteria.Session.TotalNumberOfProducts);
                }
            }
        }

        /// <summary>
        /// Always reports Succeeded and stamps the current UTC time. The listing id fills ProductId
        /// and, as text, ChannelListingId.
        /// </summary>
        public virtual ListingPublishStatus CreatePublishingStatus(long channelRecordId, long catalogId, long listingId, string language, PublishingAction action)
        {
            return new ListingPublishStatus
            {
                CatalogId = catalogId,
                ChannelId = channelRecordId,
                ChannelListingId = listingId.ToString(), // should be equal to ProductId
                LanguageId = language,
                AppliedAction = action,
                PublishStatus = ListingPublishingActionStatus.Succeeded,
                ListingModifiedDateTime = DateTimeOffset.UtcNow,
                ProductId = listingId
            };
        }

        /// <summary>
        /// Loads all published listings grouped by catalog, checks them in batches of
        /// DeletedListingsPageSize, and yields those whose product no longer exists. Batch ends are
        /// inclusive. With 250 ids and a size of 100, the batches cover indexes 0–99, 100–199 and
        /// 200–249.
        /// </summary>
        public virtual IEnumerable<ListingIdentity> GetDeletions(string storeId)
        {
            var channelId = long.Parse(storeId);

            // The whole map is loaded before the first id is yielded.
            var listingsMap = LoadAllListingsMap(channelId);

            foreach (var pair in listingsMap)
            {
                int batchFromIndex = 0;
                var allIds = pair.Value;

                while (batchFromIndex < allIds.Count)
                {
                    int batchToIndex = batchFromIndex + _crtConfiguration.DeletedListingsPageSize - 1;

                    // Clamps the last batch to the end of the list.
                    if (batchToIndex + 1 >= allIds.Count)
                        batchToIndex = allIds.Count - 1;

                    var idsBatch = allIds.GetRange(batchFromIndex, batchToIndex + 1 - batchFromIndex);
                    batchFromIndex = batchToIndex + 1;

                    var exist = new ProductExistenceCriteria()
                    {
                        ChannelId = channelId,
                        CatalogId = pair.Key,
                        Ids = ConvertToProductExistenceId(idsBatch)
                    };

                    // A new product manager is created for each batch.
                    var resultIds = GetIdsToBeRemoved(GetProductManager(channelId).VerifyProductExistence(exist), idsBatch);

                    foreach (var resultId in resultIds)
                        yield return resultId;
                }
            }
        }

        /// <summary>
        /// Reads the named entry from the Configuration object passed to the constructor.
        /// </summary>
        protected virtual string GetConnectionString()
        {
            return _configuration.ConnectionStrings.ConnectionStrings[CommerceRuntimeConnectionStringName].ConnectionString;
        }

        /// <summary>
        /// Runs GETALLLISTINGSMAP for the channel and groups the rows by CATALOGID, keeping reader
        /// order; catalogs with no rows get no entry. The casts need LISTINGRECID and CATALOGID to
        /// hold longs and LANGUAGEID to hold a string, and throw otherwise, for example on DBNull.
        /// LISTID is turned into text with ToString.
        /// </summary>
        protected virtual Dictionary<long, List<ListingIdentity>> LoadAllListingsMap(long channelId)
        {
            using (var connection = new SqlConnection(GetConnectionString()))
            using (var command = new SqlCommand("[crt].GETALLLISTINGSMAP", connection))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.AddWithValue("@bi_ChannelId", channelId);

                var listingsMap = new Dictionary<long, List<ListingIdentity>>();

                connection.Open();

                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var productId = (long)reader["LISTINGRECID"];
                        var languageId = (string)reader["LANGUAGEID"];
                        var catalogId = (long)reader["CATALOGID"];
                        var listId = reader["LISTID"].ToString();

                        List<ListingIdentity> list;

                        if (!listingsMap.TryGetValue(catalogId, out list))
                        {
                            list = new List<ListingIdentity>();
                            listingsMap.Add(catalogId, list);
                        }

                        list.Add(new ListingIdentity { ProductId = productId, LanguageId = languageId, CatalogId = catalogId, ListId = listId });
                    }

                return listingsMap;
            }
        }

        /// <summary>
        /// Keeps each listing's product id and language in input order, and drops the catalog and
        /// list id.
        /// </summary>
        protected static IEnumerable<ProductExistenceId> ConvertToProductExistenceId(IReadOnlyCollection<ListingIdentity> ids)
        {
            var result = new List<ProductExistenceId>(ids.Count);

            foreach (var id in ids)
                result.Add(new ProductExistenceId { LanguageId = id.LanguageId, ProductId = id.ProductId });

            return result;
        }

        /// <summary>
        /// The match is on ProductId alone, so a product found in any language keeps all its
        /// language rows. crtProductIds is re-enumerated for each published id.
        /// </summary>
        protected static IEnumerable<ListingIdentity> GetIdsToBeRemoved(IEnumerable<ProductExistenceId> crtIds, IEnumerable<ListingIdentity> publishedIds)
        {
            // Both sequences are lazy and are evaluated only when the caller enumerates. For
            // example, published (7,en), (7,de) and (9,en), with crt ids holding only product 7,
            // yield just (9,en).
            var crtProductIds = crtIds.Select(x => x.ProductId);
            return publishedIds.Where(publishedId => !crtProductIds.Contains(publishedId.ProductId));
        }

        public virtual void DeleteListingsByCompositeIds(string storeId, IReadOnlyCollection<ListingIdentity> ids)
        {
            // no published results so there's nothing to delete.
            if (!ids.Any())
                return;

            // One database call is made for each distinct catalog in the input.
            foreach (var groupedIds in ids.GroupBy(x => x.CatalogId))
                DeleteListingsByCompositeIds(storeId, groupedIds.Key, groupedIds);
        }

        /// <summary>
        /// Fills a table-valued parameter with each listing's product id and language, then runs
        /// DELETELISTINGSBYCOMPOSITEIDS with the parsed channel id and the catalog id.
        /// </summary>
        protected virtual void DeleteListingsByCompositeIds(string storeId, long catalogId, IEnumerable<ListingIdentity> ids)
        {
            using (var tvp = GetCompositeIdTableType())
            {
                foreach (var id in ids)
                    tvp.Rows.Add(id.ProductId, id.LanguageId);

                using (var connection = new SqlConnection(GetConnectionString()))
                using (var command = new SqlCommand("[crt].DELETELISTINGSBYCOMPOSITEIDS", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.AddWithValue("@bi_ChannelId", long.Parse(storeId));
                    command.Parameters.AddWithValue("@bi_CatalogId", catalogId);
                    command.Parameters.AddWithValue("@tvp_ProductIds", tvp);

                    connection.Open();

                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Rows must supply values in column order: RECID as long, then LANGUAGEID as a string
        /// capped at 7 characters.
        /// </summary>
        protected static DataTable GetCompositeIdTableType()
        {
            var tvp = new DataTable("RECORDIDLANGUAGETABLETYPE") { Columns = { { "RECID", typeof(long) } } };
            tvp.Columns.Add("LANGUAGEID", typeof(string)).MaxLength = 7;
            return tvp;
        }

        /// <summary>
        /// Each call creates a new manager and asks the factory for the channel's runtime again.
        /// </summary>
        protected virtual ChannelManager GetChannelManager(long channelId)
        {
            return ChannelManager.Create(GetCommerceRuntime(channelId));
        }

        protected virtual ProductManager GetProductManager(long channelId)
        {
            return ProductManager.Create(GetCommerceRuntime(channelId));
        }

        protected virtual CommerceRuntime GetCommerceRuntime(long channelId)
        {
            return _commerceRuntimeFactory.GetRuntime(channelId);
        }
    }
}
