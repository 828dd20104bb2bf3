// Stand-in for the connector framework's catalog documents: what the module fills and the host stages.
using System.Collections.Generic;

namespace Prinerio.Storefront.Connector.Common.Catalog
{
    public enum PropertyType
    {
        Unknown,
        Boolean,
        Byte,
        DateTime,
        Decimal,
        Integer,
        Long,
        String
    }

    public class LocalizedValue
    {
        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>();

        public void Add(object value, string language)
        {
            Values[language] = value;
        }
    }

    public interface IPropertyDto
    {
        string KeyName { get; }
        LocalizedValue Value { get; }
    }

    public class PropertyDto : IPropertyDto
    {
        public string KeyName { get; set; }
        public PropertyType PropertyType { get; set; }
        public LocalizedValue Value { get; set; } = new LocalizedValue();

        public static PropertyDto CreateProperty(string language, string keyName, string value)
        {
            var propertyDto = new PropertyDto { KeyName = keyName, PropertyType = PropertyType.String };
            propertyDto.Value.Add(value, language);
            return propertyDto;
        }
    }

    public interface IRelationDto
    {
    }

    public class RelationDto : IRelationDto
    {
        public string RelationName { get; set; }
        public string RelatedProductRecordId { get; set; }
    }

    public class MediaDto
    {
        public string AltText { get; set; }
        public string Url { get; set; }
    }

    public interface IEntryMediaDto
    {
    }

    public class EntryMediaDto : IEntryMediaDto
    {
        public string RecordId { get; set; }
        public IReadOnlyCollection<MediaDto> Media { get; set; }
    }

    public interface IStoreDto
    {
    }

    public class StoreDto : IStoreDto
    {
        public string Name { get; set; }
        public string RecordId { get; set; }
        public ICollection<IPropertyDto> Properties { get; set; }
    }

    public class CategoryNodeDto
    {
        public string Name { get; set; }
        public string ParentCategory { get; set; }
        public string RecordId { get; set; }
        public ICollection<IPropertyDto> Properties { get; set; }
    }

    public interface ICategoryTreeDto
    {
    }

    public class CategoryTreeDto : ICategoryTreeDto
    {
        public CategoryTreeDto(IReadOnlyCollection<CategoryNodeDto> children)
        {
            Children = children;
        }

        public IReadOnlyCollection<CategoryNodeDto> Children { get; }
    }

    public class VariationDto
    {
        public string RecordId { get; set; }
        public string ProductNumber { get; set; }
        public ICollection<IPropertyDto> Properties { get; set; }
    }

    public interface IProductDto
    {
    }

    public class ProductDto : IProductDto
    {
        public string RecordId { get; set; }
        public string ProductName { get; set; }
        public string CatalogId { get; set; }
        public string CategoryId { get; set; }
        public ICollection<string> Categories { get; set; }
        public ICollection<VariationDto> Variations { get; set; }
        public ICollection<IPropertyDto> Properties { get; set; }
        public ICollection<IRelationDto> Relations { get; set; }
        public IDictionary<string, string> SerializedListings { get; set; }
    }

    public class ProductKitGroup
    {
        public string GroupName { get; set; }
        public ICollection<string> RecordIds { get; set; }
    }

    public interface IProductKitDto
    {
    }

    public class ProductKitDto : IProductKitDto
    {
        public string RecordId { get; set; }
        public string ProductKitName { get; set; }
        public string CatalogId { get; set; }
        public string CategoryId { get; set; }
        public ICollection<string> Categories { get; set; }
        public ICollection<ProductKitGroup> ProductKitGroups { get; set; }
        public ICollection<IPropertyDto> Properties { get; set; }
        public ICollection<IRelationDto> Relations { get; set; }
        public IDictionary<long, IEnumerable<long>> ProductKitToVariationMap { get; set; }
    }

    public class ProductDeletionDto
    {
        public string RecordId { get; set; }
        public string CatalogId { get; set; }
        public string LanguageId { get; set; }
    }
}
