/*
 * Turns a store's changed products, their images and its deleted listings into staging documents
 * and saves them through the staging repository. Run opens a read session with the custom
 * publisher and loads the store's languages into a shared field. It then stages products in
 * chunks, saving product or kit documents before product and variant image documents, and then
 * stages deletions chunk by chunk, asking the publisher to delete each chunk's listings. Every
 * payload passes through the injected extenders before it is serialized. The languages and the
 * three profiling items are set by Run and read by the private staging helpers, so Run must set
 * them before any helper runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prinerio.Storefront.Connector.AX2012CU12.Configuration;
using Prinerio.Storefront.Connector.AX2012CU12.Staging.Extenders;
using Prinerio.Storefront.Connector.AX2012CU12.Staging.Extensions;
using Prinerio.Storefront.Connector.Common;
using Prinerio.Storefront.Connector.Common.Catalog;
using Prinerio.Storefront.Connector.Common.Settings;
using Prinerio.Storefront.Connector.Common.Staging;
using Prinerio.Storefront.Connector.Diagnostics;
using Prinerio.Storefront.Connector.Extensions;
using Dam = Microsoft.Dynamics.Commerce.Runtime.DataModel;

namespace Prinerio.Storefront.Connector.AX2012CU12.Staging
{
    public partial class CatalogStaging : ICatalogStaging
    {
        private readonly ICustomPublisher _customPublisher;
        private readonly ISerializer _serializer;
        private readonly IDatabaseStagingSettings _databaseStagingSettings;
        private readonly IStagingRepository _stagingRepository;
        private readonly ICrtConfiguration _crtConfiguration;
        /// <summary>
        /// The extender sequences are copied to arrays in the constructor, so every staging pass
        /// iterates the same fixed snapshot instead of re-enumerating the injected sequence.
        /// </summary>
        private readonly IReadOnlyCollection<IStagingProductExtender> _stagingProductExtenders;
        private readonly IReadOnlyCollection<IStagingProductKitExtender> _stagingProductKitExtenders;
        private readonly IReadOnlyCollection<IStagingCatalogMediaExtender> _stagingCatalogMediaExtenders;

        /// <summary>
        /// Replaced at the start of each Run. CreateProductDto builds one listing set per entry,
        /// and CreateVariationDto tags color, size, style and configuration values with the first
        /// entry.
        /// </summary>
        private IReadOnlyCollection<string> _languages;
        /// <summary>
        /// Profiling sub-items are created anew by each Run. Media and deletions start with an
        /// expected count of 0, and products start with the session's total.
        /// </summary>
        private IRuntimeProfilingItem _profilingItemMedia;
        private IRuntimeProfilingItem _profilingItemProducts;
        private IRuntimeProfilingItem _profilingItemDeletions;

        /// <summary>
        /// Every dependency is required, and a null argument throws ArgumentNullException naming
        /// that parameter.
        /// </summary>
        public CatalogStaging(ICustomPublisher customPublisher, ISerializer serializer, IDatabaseStagingSettings databaseStagingSettings,
            IStagingRepository stagingRepository, IEnumerable<IStagingProductExtender> stagingProductExtenders,
            IEnumerable<IStagingProductKitExtender> stagingProductKitExtenders, IEnumerable<IStagingCatalogMediaExtender> stagingCatalogMediaExtenders, ICrtConfiguration crtConfiguration)
        {
            _customPublisher = customPublisher ?? throw new ArgumentNullException(nameof(customPublisher));
            _serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
            _databaseStagingSettings = databaseStagingSettings ?? throw new ArgumentNullException(nameof(databaseStagingSettings));
            _stagingRepository = stagingRepository ?? throw new ArgumentNullException(nameof(stagingRepository));
            _crtConfiguration = crtConfiguration ?? throw new ArgumentNullException(nameof(crtConfiguration));
            _stagingCatalogMediaExtenders = stagingCatalogMediaExtenders?.ToArray() ??
                                            throw new ArgumentNullException(nameof(stagingCatalogMediaExtenders));
            _stagingProductKitExtenders = stagingProductKitExtenders?.ToArray() ??
                                          throw new ArgumentNullException(nameof(stagingProductKitExtenders));
            _stagingProductExtenders = stagingProductExtenders?.ToArray() ??
                                       throw new ArgumentNullException(nameof(stagingProductExtenders));
        }

        /// <summary>
        /// Each extender gets the previous extender's output, in registration order, so later
        /// extenders see earlier changes and may return a different object. With no extenders the
        /// DTO comes back unchanged. Derived classes may override this step.
        /// </summary>
        protected virtual IProductDto ProductExtender(IProductDto productDto, Dam.Product product)
        {
            foreach (var extender in _stagingProductExtenders)
            {
                productDto = extender.Extend(productDto, product);
            }

            return productDto;
        }

        /// <summary>
        /// Chains the kit extenders the same way as products: each receives the prior result, and
        /// with none registered the input is returned as is.
        /// </summary>
        protected IProductKitDto ProductKitExtender(
            IProductKitDto productKitDto, Dam.Product product)
        {
            foreach (var extender in _stagingProductKitExtenders)
            {
                productKitDto = extender.Extend(productKitDto, product);
            }

            return productKitDto;
        }

        /// <summary>
        /// Extenders receive the full location array, including entries whose URLs were merged away
        /// when the Media list was de-duplicated.
        /// </summary>
        protected IEntryMediaDto MediaExtender(IEntryMediaDto entryMediaDto,
            IReadOnlyCollection<Dam.RichMediaLocationsRichMediaLocation> richMediaLocationsRichMediaLocation)
        {
            foreach (var extender in _stagingCatalogMediaExtenders)
            {
                entryMediaDto = extender.Extend(entryMediaDto, richMediaLocationsRichMediaLocation);
            }

            return entryMediaDto;
        }

        public void Run(ImportContext context, IRuntimeProfilingItem profilingItem, bool endReadChangedProducts = true)
        {
            // The session is opened first because its TotalNumberOfProducts sizes the profiling
            // items. The same session object is later passed to GetProducts and
            // EndReadChangedProducts.
            var readChangedProductsSession = _customPublisher.GetSearchCriteria(context.StoreId);
            var totalNumberOfProducts = readChangedProductsSession.TotalNumberOfProducts;

            var profilingItemSection = profilingItem.CreateSubItem("Staging products & media", totalNumberOfProducts);
            _profilingItemMedia = profilingItemSection.CreateSubItem("Media", 0);
            _profilingItemProducts = profilingItemSection.CreateSubItem("Product", totalNumberOfProducts);
            _profilingItemDeletions = profilingItemSection.CreateSubItem("Staging product deletions", 0);

            // Languages must be loaded before any product chunk is staged, because product DTOs
            // and variation properties read them.
            _languages = profilingItemSection.Monitor(() => _customPublisher.GetLanguages(context.StoreId));

            var products = profilingItemSection.Monitor(() => _customPublisher.GetProducts(context.StoreId, readChangedProductsSession));
            // Products are staged chunk by chunk, with the chunk size taken from
            // ProductListingPageSize in the CRT configuration.
            var productChunks = products.ToChunks(_crtConfiguration.ProductListingPageSize);
            foreach (var productChunk in productChunks)
            {
                StageProductChunk(productChunk, context);
            }

            // Deletions are fetched only after every product chunk has been staged, and they are
            // chunked by DeletedListingsPageSize.
            var deletions = _profilingItemDeletions.Monitor(() =>
                _customPublisher.GetDeletions(context.StoreId));
            var deletionChunks = deletions.ToChunks(_crtConfiguration.DeletedListingsPageSize);

            foreach (var deletionChunk in deletionChunks)
            {
                // Within each chunk, the deletion documents are saved to staging before the
                // publisher deletes those listings.
                StageDeletionChunk(deletionChunk, context);
                _customPublisher.DeleteListingsByCompositeIds(context.StoreId, deletionChunk);
            }

            // Passing false leaves the read session open, so the caller can end it later.
            if (endReadChangedProducts)
            {
                _customPublisher.EndReadChangedProducts(context.StoreId, readChangedProductsSession);
            }
        }

        private void StageProductChunk(IReadOnlyCollection<ProductWrapper> productChunk, ImportContext context)
        {
            // The document sequences are lazy, so building and saving both happen inside Monitor
            // and the profiled time covers both. Product documents for the chunk are saved before
            // its media documents.
            _profilingItemProducts.Monitor(() => Save(GetProductsWithVariantsStagingDocuments(productChunk, context)));
            _profilingItemMedia.Monitor(() => Save(GetProductImageStagingDocuments(productChunk, context)
                .Concat(GetVariationImageStagingDocuments(productChunk, context))));
        }

        private void StageDeletionChunk(IReadOnlyCollection<ListingIdentity> deletionChunk, ImportContext context)
        {
            _profilingItemDeletions.Monitor(() => Save(GetDeletionStagingDocuments(context, deletionChunk)));
        }

        /// <summary>
        /// Documents are saved one at a time as the lazy sequence yields them. If a save throws
        /// partway, the documents already saved stay saved.
        /// </summary>
        private void Save(IEnumerable<StagingDocument> documents)
        {
            foreach (var document in documents)
            {
                _stagingRepository.Save(document);
            }
        }

        private IEnumerable<StagingDocument> GetDeletionStagingDocuments(
            ImportContext context, IEnumerable<ListingIdentity> listingIdentities)
        {
            foreach (var listingIdentity in listingIdentities)
            {
                var productDeletionDto = CreateProductDeletionDto(listingIdentity);

                // The document id is "pd_" plus the product id, so product 5637 gives "pd_5637".
                // Identities that share a ProductId but differ in catalog or language produce the
                // same id, and the repository's Save decides how that is handled.
                yield return new StagingDocument($"pd_{productDeletionDto.RecordId}",
                    _serializer.Serialize(productDeletionDto),
                    StagingType.ProductDeletion,
                    context.StoreId,
                    context.Group, context.CurrentSet);
            }
        }

        private static ProductDeletionDto CreateProductDeletionDto(ListingIdentity id)
        {
            return new ProductDeletionDto
            {
                RecordId = id.ProductId.ToString(),
                CatalogId = id.CatalogId.ToString(),
                LanguageId = id.LanguageId
            };
        }

        private IEnumerable<StagingDocument> GetProductImageStagingDocuments(
            IEnumerable<ProductWrapper> products, ImportContext context)
        {
            // Only products with an Image produce a document. Kits are typed ProductKitImage, all
            // other products ProductImage, and both use the id "m_" plus the product's RecordId.
            return products
                .Where(x => x.Product.Image != null)
                .Select(x => CreateMediaStagingDocument(x.Product.RecordId, x.Product.Image.Items,
                    x.Product.IsKit ? StagingType.ProductKitImage : StagingType.ProductImage, context));
        }

        private IEnumerable<StagingDocument> GetVariationImageStagingDocuments(
            IEnumerable<ProductWrapper> products, ImportContext context)
        {
            // Flattens every product's variants. Each non-null entry in a variant's Images becomes
            // its own document keyed by DistinctProductVariantId, so a variant with two such
            // entries yields two documents with the same "m_" id.
            return products
                .SelectMany(x => GetVariants(x.Product))
                .Where(variation => variation.Images != null)
                .SelectMany(variation => variation.Images, (variation, locations) => new { variation, locations })
                .Where(k => k.locations != null)
                .Select(k => new { k.variation.DistinctProductVariantId, Locations = k.locations.Items })
                .Select(x => CreateMediaStagingDocument(
                    x.DistinctProductVariantId, x.Locations, StagingType.VariantImage, context));
        }

        private StagingDocument CreateMediaStagingDocument(
            long recordId, IEnumerable<Dam.RichMediaLocationsRichMediaLocation> locations, StagingType stagingType, ImportContext context)
        {
            // The locations are materialized once, so the media list and the extenders see the
            // same array.
            var locationsArray = locations.OrEmpty().ToArray();
            // URLs that differ only in letter case count as one entry: "/img/A.jpg" and
            // "/IMG/a.jpg" give one MediaDto. De-duplication compares the raw URLs before they are
            // unescaped, so "a%20b.jpg" and "a b.jpg" stay separate.
            var mediaDtos = locationsArray
                .Distinct(x => x.Url, StringComparer.OrdinalIgnoreCase)
                .Select(CreateMediaDto)
                .ToArray();

            var entryMedia = new EntryMediaDto
            {
                RecordId = recordId.ToString(),
                Media = mediaDtos
            };

            var entryMediaWithMetadata = MediaExtender(entryMedia, locationsArray);

            return new StagingDocument($"m_{recordId}",
               _serializer.Serialize(entryMediaWithMetadata), stagingType, context.StoreId,
                   context.Group, context.CurrentSet);
        }

        private static MediaDto CreateMediaDto(Dam.RichMediaLocationsRichMediaLocation media)
        {
            // Percent-escapes in the URL are decoded, so "shoe%20red.jpg" becomes "shoe red.jpg".
            // A null Url makes Uri.UnescapeDataString throw.
            return new MediaDto
            {
                AltText = media.AltText,
                Url = Uri.UnescapeDataString(media.Url)
            };
        }

        private IEnumerable<StagingDocument> GetProductsWithVariantsStagingDocuments(
            IEnumerable<ProductWrapper> products, ImportContext context)
        {
            return products.Select(product => CreateProductStagingDocument(product, context));
        }

        private StagingDocument CreateProductStagingDocument(ProductWrapper productWrapper, ImportContext context)
        {
            var product = productWrapper.Product;

            // Kits take a separate path with a "pk_" id and a kit DTO that carries no per-language
            // listings. Every other product gets a "p_" id.
            if (product.IsKit)
            {
                var productKitDto = CreateProductKitDto(productWrapper);
                var productKitDtoWithMetadata = ProductKitExtender(productKitDto, product);
                return new StagingDocument($"pk_{productKitDto.RecordId}",
                    _serializer.Serialize(productKitDtoWithMetadata),
                    StagingType.ProductKit,
                    context.StoreId,
                    context.Group, context.CurrentSet);
            }

            var productDto = CreateProductDto(productWrapper);
            var productWithMetadata = ProductExtender(productDto, product);

            return new StagingDocument($"p_{productDto.RecordId}",
                _serializer.Serialize(productWithMetadata),
                StagingType.Product,
                context.StoreId,
                context.Group, context.CurrentSet);
        }

        private static ProductKitDto CreateProductKitDto(ProductWrapper productWrapper)
        {
            var product = productWrapper.Product;

            // CategoryId comes from GetValidCategoryId, while Categories keeps every category id
            // as a string, in source order.
            return new ProductKitDto
            {
                RecordId = product.RecordId.ToString(),
                ProductKitName = product.ProductName,
                CategoryId = GetValidCategoryId(product).ToString(),
                Categories = product.CategoryIds.Select(x => x.ToString()).ToList(),
                ProductKitGroups = GetKitLines(product),
                Properties = CreatePropertyDtos(product.ProductProperties),
                Relations = CreateRelationDtos(product),
                ProductKitToVariationMap = product.ExtractVariantMap(),
                CatalogId = productWrapper.CatalogId.ToString()
            };
        }

        private ProductDto CreateProductDto(ProductWrapper productWrapper)
        {
            var product = productWrapper.Product;
            // Keyed by language. Dictionary.Add throws ArgumentException if the languages
            // collection holds the same language twice.
            var listingsPerLanguage = new Dictionary<string, string>();
            // For each language, the variant publish statuses come first and the product's own
            // status is appended last, then the whole list is serialized. For example, 2 variants
            // and languages "en-us" and "de-de" give two entries, each holding 3 statuses.
            foreach (var language in _languages)
            {
                var variantListings = CreateVariantListings(language, productWrapper);
                variantListings.Add(_customPublisher.CreatePublishingStatus(productWrapper.ChannelId,
                    productWrapper.CatalogId, product.RecordId, language, Dam.PublishingAction.Publish));

                listingsPerLanguage.Add(language, _serializer.Serialize(variantListings));
            }

            return new ProductDto
            {
                RecordId = product.RecordId.ToString(),
                ProductName = product.ProductName,
                CategoryId = GetValidCategoryId(product).ToString(),
                Categories = product.CategoryIds.Select(x => x.ToString()).ToList(),
                Variations = GetVariants(productWrapper.Product).Select(CreateVariationDto).ToArray(),
                Properties = CreatePropertyDtos(product.ProductProperties),
                Relations = CreateRelationDtos(product),
                SerializedListings = listingsPerLanguage,
                CatalogId = productWrapper.CatalogId.ToString()
            };
        }

        private VariationDto CreateVariationDto(Dam.ProductVariant variation)
        {
            var variationDto =
                new VariationDto
                {
                    RecordId = variation.DistinctProductVariantId.ToString(),
                    ProductNumber = variation.ProductNumber,
                    Properties = CreatePropertyDtos(variation.PropertiesAsList)
                };

            // The color, size, style and configuration properties are added only when their values
            // are not blank. They are all tagged with the first loaded language. Add works because
            // CreatePropertyDtos returns a List.
            if (!string.IsNullOrWhiteSpace(variation.Color))
            {
                variationDto.Properties.Add(PropertyDto.CreateProperty(_languages.First(), "Color", variation.Color));
            }

            if (!string.IsNullOrWhiteSpace(variation.Size))
            {
                variationDto.Properties.Add(PropertyDto.CreateProperty(_languages.First(), "Size", variation.Size));
            }

            if (!string.IsNullOrWhiteSpace(variation.Style))
            {
                variationDto.Properties.Add(PropertyDto.CreateProperty(_languages.First(), "Style", variation.Style));
            }

            if (!string.IsNullOrWhiteSpace(variation.Configuration))
            {
                variationDto.Properties.Add(PropertyDto.CreateProperty(_languages.First(), "Configuration", variation.Configuration));
            }

            return variationDto;
        }

        private List<Dam.ListingPublishStatus> CreateVariantListings(string language, ProductWrapper productWrapper)
        {
            // One Publish status per variant for the given language, in variant order. The list is
            // returned mutable so CreateProductDto can append the product's own status.
            return GetVariants(productWrapper.Product)
                .Select(x => _customPublisher.CreatePublishingStatus(productWrapper.ChannelId,
                    productWrapper.CatalogId, x.DistinctProductVariantId, language, Dam.PublishingAction.Publish))
                .ToList();
        }

        private static IEnumerable<Dam.ProductVariant> GetVariants(Dam.Product product)
        {
            // A product without composition information has no variants. Otherwise the variants
            // are read directly from VariantInformation.
            return product.CompositionInformation == null
                ? Enumerable.Empty<Dam.ProductVariant>()
                : product.CompositionInformation.VariantInformation.Variants;
        }

        private static long GetValidCategoryId(Dam.Product product)
        {
            // A PrimaryCategoryId of 0 means the first listed category is used instead. Primary 0
            // with categories [12, 40] gives 12, and primary 0 with no categories gives 0.
            return product.PrimaryCategoryId == 0L
                ? product.CategoryIds.FirstOrDefault()
                : product.PrimaryCategoryId;
        }

        private static List<ProductKitGroup> GetKitLines(Dam.Product productKit)
        {
            var productKitCompositionInformation = productKit.CompositionInformation;

            // A missing composition, kit definition or line list, or an empty line list, yields an
            // empty group list instead of throwing.
            if (productKitCompositionInformation?.KitDefinition?.KitLineDefinitions == null ||
                !productKitCompositionInformation.KitDefinition.KitLineDefinitions.Any())
            {
                return new List<ProductKitGroup>();
            }

            var productKitGroups = new List<ProductKitGroup>();
            var groupIndex = 0;
            foreach (var productKitGroup in productKitCompositionInformation.KitDefinition.KitLineDefinitions)
            {
                // Groups are named by their position, "0", "1" and so on, in the order the kit
                // lines are defined. Each group lists that line's substitute product ids as
                // strings.
                productKitGroups.Add(new ProductKitGroup
                {
                    GroupName = groupIndex.ToString(),
                    RecordIds = productKitGroup.SubstituteProductIds.Select(x => x.ToString()).ToList()
                });
                groupIndex++;
            }

            return productKitGroups;
        }

        private static ICollection<IPropertyDto> CreatePropertyDtos(
            IEnumerable<Dam.ProductPropertyTranslation> propertyTranslations)
        {
            // Merges translations by KeyName, compared with default ordinal, case-sensitive
            // matching. For example, "Material" translated into English and German becomes one
            // PropertyDto holding two language values. The DTO's type comes from the first
            // occurrence of its key.
            var propertyDtos = new Dictionary<string, IPropertyDto>();
            foreach (var propertyTranslation in propertyTranslations)
            {
                var language = propertyTranslation.TranslationLanguage;
                foreach (var property in propertyTranslation.TranslatedProperties)
                {
                    var propertyDto = propertyDtos.GetValueOrDefault(property.KeyName);
                    if (propertyDto == null)
                    {
                        propertyDto = CreatePropertyDto(property);
                        propertyDtos.Add(propertyDto.KeyName, propertyDto);
                    }

                    propertyDto.Value.Add(property.ValueString, language);
                }
            }

            return propertyDtos.Values.ToList();
        }

        private static PropertyDto CreatePropertyDto(Dam.ProductProperty property)
        {
            return new PropertyDto
            {
                KeyName = property.KeyName,
                PropertyType = (PropertyType) Enum.Parse(typeof(PropertyType), property.PropertyTypeValue.ToString())
            };
        }

        private static ICollection<IRelationDto> CreateRelationDtos(Dam.Product product)
        {
            // One RelationDto per related product, in source order. Related record ids are
            // converted to strings.
            return product.RelatedProducts.Select(x => new RelationDto
            {
                RelationName = x.RelationName,
                RelatedProductRecordId = x.RelatedProductRecordId.ToString()
            }).ToArray();
        }
    }
}
