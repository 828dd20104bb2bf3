// Stand-in for the connector framework's staging, with the host's repository that keeps what it is given.
using System.Collections.Generic;

namespace Prinerio.Storefront.Connector.Common.Staging
{
    public enum StagingType
    {
        Store,
        Category,
        CategoryMedia,
        Product,
        ProductKit,
        ProductImage,
        ProductKitImage,
        VariantImage,
        ProductDeletion
    }

    public class StagingDocument
    {
        public StagingDocument(string key, string content, StagingType type, string storeId, string group, int currentSet)
        {
            Key = key;
            Content = content;
            Type = type;
            StoreId = storeId;
            Group = group;
            CurrentSet = currentSet;
        }

        public string Key { get; }
        public string Content { get; }
        public StagingType Type { get; }
        public string StoreId { get; }
        public string Group { get; }
        public int CurrentSet { get; }
    }

    public interface IStagingRepository
    {
        void Save(StagingDocument document);
    }

    public class StagingRepository : IStagingRepository
    {
        public List<StagingDocument> Documents { get; } = new List<StagingDocument>();

        public void Save(StagingDocument document)
        {
            Documents.Add(document);
        }
    }
}
