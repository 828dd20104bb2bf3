// Stand-in for the Commerce Runtime's data model: the members the module reads or sets.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Dynamics.Commerce.Runtime.DataModel
{
    public enum OnlineChannelPublishStatusType
    {
        Succeeded,
        PartiallySucceeded,
        FailedQueueing
    }

    public enum ListingPublishingActionStatus
    {
        InProgress,
        Failed,
        Done,
        Succeeded
    }

    public enum PublishingAction
    {
        Publish
    }

    public enum AttributeDataType
    {
        String,
        Integer,
        Decimal,
        DateTime,
        TrueFalse
    }

    public enum ProductPropertyType
    {
        String,
        Integer,
        Decimal,
        DateTime,
        Boolean
    }

    public class PagingInfo
    {
        public PagingInfo()
        {
        }

        public PagingInfo(int top, int skip)
        {
            Top = top;
            Skip = skip;
        }

        public int Top { get; set; }
        public int Skip { get; set; }
    }

    public class QueryResultSettings
    {
        public QueryResultSettings(PagingInfo paging)
        {
            Paging = paging ?? throw new ArgumentNullException(nameof(paging));
        }

        public PagingInfo Paging { get; }
    }

    public class PagedResult<T>
    {
        public PagedResult(ReadOnlyCollection<T> results)
        {
            Results = results;
        }

        public ReadOnlyCollection<T> Results { get; }
    }

    public class OnlineChannel
    {
        public OnlineChannelPublishStatusType PublishStatus { get; set; }
        public List<ChannelLanguage> ChannelLanguages { get; set; } = new List<ChannelLanguage>();
        public List<ChannelProperty> ChannelProperties { get; set; } = new List<ChannelProperty>();
    }

    public class ChannelLanguage
    {
        public string LanguageId { get; set; }
    }

    public class ChannelProperty
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class ProductCatalog
    {
        public long RecordId { get; set; }
    }

    public class RichMediaLocations
    {
        public RichMediaLocationsRichMediaLocation[] Items { get; set; }
    }

    public class RichMediaLocationsRichMediaLocation
    {
        public string Url { get; set; }
        public string AltText { get; set; }
    }

    public class TextValueTranslation
    {
        public string Language { get; set; }
        public string Text { get; set; }
    }

    public class CommercePropertyValue
    {
        public bool? BooleanValue { get; set; }
        public byte? ByteValue { get; set; }
        public DateTimeOffset? DateTimeOffsetValue { get; set; }
        public decimal? DecimalValue { get; set; }
        public int? IntegerValue { get; set; }
        public long? LongValue { get; set; }
        public string StringValue { get; set; }
    }

    public class CommerceProperty
    {
        public string Key { get; set; }
        public CommercePropertyValue Value { get; set; }
    }

    public class Category
    {
        public long RecordId { get; set; }
        public string Name { get; set; }
        public long ParentCategory { get; set; }
        public RichMediaLocations Image { get; set; }
        public List<CommerceProperty> ExtensionProperties { get; set; } = new List<CommerceProperty>();
        public List<TextValueTranslation> NameTranslations { get; set; } = new List<TextValueTranslation>();
    }

    public abstract class AttributeValueBase
    {
    }

    public class AttributeCurrencyValue : AttributeValueBase
    {
        public decimal CurrencyValue { get; set; }
    }

    public class AttributeDateTimeOffsetValue : AttributeValueBase
    {
        public DateTimeOffset Value { get; set; }
    }

    public class AttributeFloatValue : AttributeValueBase
    {
        public decimal Value { get; set; }
    }

    public class AttributeIntValue : AttributeValueBase
    {
        public int Value { get; set; }
    }

    public class AttributeTextValue : AttributeValueBase
    {
        public string TextValue { get; set; }
    }

    public class AttributeBooleanValue : AttributeValueBase
    {
        public bool Value { get; set; }
    }

    public class AttributeRichMediaValue : AttributeValueBase
    {
        public RichMediaLocations Value { get; set; }
    }

    public class AttributeCategory
    {
        public string KeyName { get; set; }
        public AttributeDataType DataType { get; set; }
        public AttributeValueBase CategoryAttributeValue { get; set; }
    }

    public class ProductProperty
    {
        public string KeyName { get; set; }
        public string ValueString { get; set; }
        public ProductPropertyType PropertyTypeValue { get; set; }
    }

    public class ProductPropertyTranslation
    {
        public string TranslationLanguage { get; set; }
        public List<ProductProperty> TranslatedProperties { get; set; } = new List<ProductProperty>();
    }

    public class RelatedProduct
    {
        public string RelationName { get; set; }
        public long RelatedProductRecordId { get; set; }
    }

    public class ProductVariant
    {
        public long DistinctProductVariantId { get; set; }
        public string ProductNumber { get; set; }
        public string Color { get; set; }
        public string Size { get; set; }
        public string Style { get; set; }
        public string Configuration { get; set; }
        public List<RichMediaLocations> Images { get; set; }
        public List<ProductPropertyTranslation> PropertiesAsList { get; set; } = new List<ProductPropertyTranslation>();
    }

    public class ProductVariantInformation
    {
        public List<ProductVariant> Variants { get; set; } = new List<ProductVariant>();
    }

    public class KitLineDefinition
    {
        public List<long> SubstituteProductIds { get; set; } = new List<long>();
    }

    public class KitComponentKey
    {
        public long DistinctProductId { get; set; }
    }

    public class KitVariantContent
    {
        public long KitVariantId { get; set; }
        public List<KitComponentKey> KitComponentKeyList { get; set; } = new List<KitComponentKey>();
    }

    public class KitDefinition
    {
        public List<KitLineDefinition> KitLineDefinitions { get; set; }
        public List<KitVariantContent> KitVariantToComponentMap { get; set; }
    }

    public class ProductCompositionInformation
    {
        public ProductVariantInformation VariantInformation { get; set; }
        public KitDefinition KitDefinition { get; set; }
    }

    public class Product
    {
        public long RecordId { get; set; }
        public string ProductName { get; set; }
        public bool IsKit { get; set; }
        public long PrimaryCategoryId { get; set; }
        public List<long> CategoryIds { get; set; } = new List<long>();
        public RichMediaLocations Image { get; set; }
        public ProductCompositionInformation CompositionInformation { get; set; }
        public List<ProductPropertyTranslation> ProductProperties { get; set; } = new List<ProductPropertyTranslation>();
        public List<RelatedProduct> RelatedProducts { get; set; } = new List<RelatedProduct>();
    }

    public class ListingPublishStatus
    {
        public long ChannelId { get; set; }
        public long CatalogId { get; set; }
        public long ProductId { get; set; }
        public string LanguageId { get; set; }
        public string ChannelListingId { get; set; }
        public PublishingAction AppliedAction { get; set; }
        public ListingPublishingActionStatus PublishStatus { get; set; }
        public string StatusMessage { get; set; }
        public DateTimeOffset ListingModifiedDateTime { get; set; }
    }

    public class ProductExistenceId
    {
        public long ProductId { get; set; }
        public string LanguageId { get; set; }
    }

    public class ProductExistenceCriteria
    {
        public long ChannelId { get; set; }
        public long CatalogId { get; set; }
        public IEnumerable<ProductExistenceId> Ids { get; set; }
    }

    public class ProjectionDomain
    {
        public long ChannelId { get; set; }
        public long CatalogId { get; set; }
    }

    public class ChangedProductsSearchCriteria
    {
        public ProjectionDomain Context { get; set; }
        public char[] SynchronizationToken { get; set; }
        public Messages.ReadChangedProductsSession Session { get; set; }
    }

    /// <summary>
    /// A synchronization token is the text of the newest change version already read.
    /// </summary>
    public class ProductChangeTrackingAnchorSet
    {
        /// <summary>
        /// This stub ignores anchorSet and returns only the decimal text of changeVersion, unlike
        /// the Commerce Runtime, which builds the token from the anchor set.
        /// </summary>
        public static char[] GetSynchronizationTokenFromAnchorSet(ProductChangeTrackingAnchorSet anchorSet, int changeVersion)
        {
            return changeVersion.ToString().ToCharArray();
        }
    }
}
