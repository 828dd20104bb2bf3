/*
 * Stages one store's channel data. It reads the store's categories from the custom publisher,
 * saves a store document, one category-tree document and one media document per category to the
 * staging repository, and then publishes the channel. Before each DTO is serialized, it is passed
 * through the registered extenders in order. Every document carries the context's store id, group
 * and current set. Run creates the media and category profiling sub-items and keeps them in
 * fields, and StageCategories reads those fields, so Run must create them first. If reading the
 * categories fails, nothing is staged: the channel can be marked failed, and the exception is
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Prinerio.Storefront.Connector.AX2012CU12.Staging.Extenders;
using Prinerio.Storefront.Connector.Common;
using Prinerio.Storefront.Connector.Common.Catalog;
using Prinerio.Storefront.Connector.Common.Settings;
using Prinerio.Storefront.Connector.Common.Staging;
using Prinerio.Storefront.Connector.Diagnostics;
using Prinerio.Storefront.Connector.Extensions;
using Prinerio.Storefront.Connector.Settings;
using Microsoft.Dynamics.Commerce.Runtime.DataModel;

namespace Prinerio.Storefront.Connector.AX2012CU12.Staging
{
    public partial class ChannelStaging : IChannelStaging
    {
        private readonly IStagingRepository _stagingRepository;
        private readonly ISerializer _serializer;
        private readonly IDatabaseStagingSettings _databaseStagingSettings;
        private readonly ICustomPublisher _customPublisher;
        /// <summary>
        /// Extender lists are copied to arrays in the constructor, so each incoming sequence is
        /// enumerated only once, and an empty list is valid.
        /// </summary>
        private readonly IReadOnlyCollection<IStagingStoreExtender> _stagingStoreExtenders;
        private readonly IReadOnlyCollection<IStagingCategoryTreeExtender> _stagingCategoryTreeExtenders;
        private readonly IReadOnlyCollection<IStagingChannelMediaExtender> _stagingChannelMediaExtenders;
        /// <summary>
        /// Language code attached to every extension and attribute property value, because those
        /// values carry no translation of their own.
        /// </summary>
        private readonly string _defaultLanguage;
        /// <summary>
        /// Assigned at the start of each Run and read by StageCategories; they stay null until Run
        /// has been called.
        /// </summary>
        private IRuntimeProfilingItem _profilingItemMedia;
        private IRuntimeProfilingItem _profilingItemCategories;

        /// <summary>
        /// Every dependency must be non-null or ArgumentNullException is thrown. From
        /// languageInformation, only the default language is kept.
        /// </summary>
        public ChannelStaging(IStagingRepository stagingRepository,
            ISerializer serializer,
            ILanguageInformation languageInformation,
            IChannelConfiguration channelConfiguration,
            IDatabaseStagingSettings databaseStagingSettings,
            ICustomPublisher customPublisher,
            IEnumerable<IStagingStoreExtender> stagingStoreExtenders,
            IEnumerable<IStagingCategoryTreeExtender> stagingCategoryTreeExtenders,
            IEnumerable<IStagingChannelMediaExtender> stagingChannelMediaExtenders)
        {
            if (channelConfiguration == null)
                throw new ArgumentNullException("channelConfiguration");

            if (languageInformation == null)
                throw new ArgumentNullException("languageInformation");

            _stagingRepository = stagingRepository ?? throw new ArgumentNullException("stagingRepository");
            _serializer = serializer ?? throw new ArgumentNullException("serializer");
            _databaseStagingSettings = databaseStagingSettings ?? throw new ArgumentNullException("databaseStagingSettings");
            _customPublisher = customPublisher ?? throw new ArgumentNullException("customPublisher");
            _stagingStoreExtenders = stagingStoreExtenders?.ToArray() ?? throw new ArgumentNullException("stagingStoreExtenders");
            _stagingCategoryTreeExtenders = stagingCategoryTreeExtenders?.ToArray() ?? throw new ArgumentNullException("stagingCategoryTreeExtenders");
            _stagingChannelMediaExtenders = stagingChannelMediaExtenders?.ToArray() ?? throw new ArgumentNullException("stagingChannelMediaExtenders");
            _defaultLanguage = languageInformation.DefaultLanguage;
        }

        /// <summary>
        /// Chains the store extenders in array order, with each one receiving the previous result.
        /// Extenders A then B give B.Extend(A.Extend(dto)). With no extenders, the input DTO is
        /// returned unchanged.
        /// </summary>
        public IStoreDto StoreExtender(IStoreDto storeDto)
        {
            return _stagingStoreExtenders.Aggregate(storeDto, (current, stagingStoreExtender) => stagingStoreExtender.Extend(current));
        }

        /// <summary>
        /// Same chaining as StoreExtender. Each category extender also receives the flat category
        /// list and the attribute categories keyed by category RecordId.
        /// </summary>
        public ICategoryTreeDto CategoryExtender(ICategoryTreeDto categoryTreeDto,
            IReadOnlyCollection<Category> categories,
            IDictionary<long, IEnumerable<AttributeCategory>> attributesByCategory)
        {
            return _stagingCategoryTreeExtenders.Aggregate(categoryTreeDto,
                (current, stagingCategoryTreeExtender) => stagingCategoryTreeExtender.Extend(current, categories, attributesByCategory));
        }

        /// <summary>
        /// Same chaining for media. Extenders receive the raw locations, which may still include
        /// the duplicate URLs that GetStageMedia removed from the DTO.
        /// </summary>
        public IEntryMediaDto MediaExtender(IEntryMediaDto mediaDto,
            IReadOnlyCollection<RichMediaLocationsRichMediaLocation> mediaLocations)
        {
            return _stagingChannelMediaExtenders.Aggregate(mediaDto, (current, stagingChannelMediaExtender) => stagingChannelMediaExtender.Extend(current, mediaLocations));
        }

        /// <summary>
        /// failChannelOnError only covers the category read. Exceptions from staging the store or
        /// the categories, or from publishing, propagate without the channel being marked failed.
        /// </summary>
        public void Run(ImportContext context, IRuntimeProfilingItem profilingItem, bool failChannelOnError = false)
        {
            var mainProfilingItem = profilingItem.CreateSubItem("Catalog and Categories with Media");

            _profilingItemMedia = mainProfilingItem.CreateSubItem("Media");
            _profilingItemCategories = mainProfilingItem.CreateSubItem("Category");

            CategoryWrapper[] categoriesWrappers;

            // Only the category read is timed under the main sub-item. StageStore is timed under
            // the caller's profilingItem, so its entry sits beside "Catalog and Categories with
            // Media" rather than under it.
            try
            {
                // GetCategories is lazy, so it is materialized here: a failed read is caught below
                // before anything is staged.
                categoriesWrappers = mainProfilingItem.Monitor(() => _customPublisher.GetCategories(context.StoreId).ToArray());
            }
            catch (Exception ex)
            {
                // The full exception text, including the stack trace, is sent to the publisher.
                // The bare throw then rethrows the original exception with its stack trace intact.
                if (failChannelOnError)
                    _customPublisher.FailChannel(context.StoreId, ex.ToString());
                
                throw;
            }

            // The store is saved before the categories. PublishChannel is reached only if both
            // staging calls return without throwing.
            StageStore(context, profilingItem);
            StageCategories(context, categoriesWrappers);

            _customPublisher.PublishChannel(context.StoreId);
        }

        private void StageStore(ImportContext context, IRuntimeProfilingItem profilingItem)
        {
            profilingItem.CreateSubItem("Staging store").Monitor(() =>
            {
                var storeDto = CreateStoreDto(context.StoreId);
                var serializableDto = StoreExtender(storeDto);

                var store = new StagingDocument("store",
                    _serializer.Serialize(serializableDto),
                    StagingType.Store,
                    context.StoreId,
                    context.Group,
                    context.CurrentSet);

                _stagingRepository.Save(store);
            });
        }

        private void StageCategories(ImportContext context, CategoryWrapper[] categoryWrappers)
        {
            // The whole tree is saved as a single document, and its timing is recorded before the
            // media timing. Media is saved as one document per category inside one monitored
            // block.
            _profilingItemCategories.Monitor(() => _stagingRepository.Save(GetCategoriesStagingDocuments(categoryWrappers, context)));
            _profilingItemMedia.Monitor(() =>
            {
                foreach (var document in GetCategoryMediaStagingDocument(categoryWrappers, context))
                    _stagingRepository.Save(document);
            });
        }

        /// <summary>
        /// The projection is lazy, so each media document is built just before the loop in
        /// StageCategories saves it. The result holds one document per wrapper, in array order.
        /// </summary>
        private IEnumerable<StagingDocument> GetCategoryMediaStagingDocument(IEnumerable<CategoryWrapper> categoryWrappers, ImportContext context)
        {
            return categoryWrappers.Select(x => x.Category).Select(x => GetStageMedia(context, x.RecordId, x.Image, StagingType.CategoryMedia));
        }

        private StagingDocument GetCategoriesStagingDocuments(CategoryWrapper[] categoryWrappers, ImportContext context)
        {
            // Nodes are flat; the hierarchy is expressed only through each node's ParentCategory
            // id.
            var children = categoryWrappers.Select(CreateCategoryDto).ToArray();

            var categoryTree = new CategoryTreeDto(children);
            // ToDictionary requires unique category RecordIds; a duplicate throws
            // ArgumentException before anything is saved.
            var serializableDto = CategoryExtender(categoryTree, categoryWrappers.Select(x => x.Category).ToArray(), categoryWrappers.ToDictionary(x => x.Category.RecordId, y => (IEnumerable<AttributeCategory>)y.AttributeCategories));

            return new StagingDocument("categories",
                _serializer.Serialize(serializableDto),
                StagingType.Category,
                context.StoreId,
                context.Group,
                context.CurrentSet);
        }

        /// <summary>
        /// Properties keep a fixed order: extension properties, then at most one "Name" property
        /// built from the translations, then attribute categories. ExtensionProperties,
        /// NameTranslations and AttributeCategories must all be non-null.
        /// </summary>
        private CategoryNodeDto CreateCategoryDto(CategoryWrapper categoryWrapper)
        {
            var category = categoryWrapper.Category;
            return new CategoryNodeDto
            {
                Name = category.Name,
                ParentCategory = ParseParentCategory(category.ParentCategory),
                RecordId = category.RecordId.ToString(),
                Properties = category.ExtensionProperties.Select(CreatePropertyDto)
                    .Concat(CreatePropertyForName(category.NameTranslations.ToArray()))
                    .Concat(categoryWrapper.AttributeCategories.Select(CreatePropertyDto)).ToArray()
            };
        }

        private StagingDocument GetStageMedia(ImportContext context, long recordId, RichMediaLocations locations, StagingType stagingType)
        {
            // When locations or its Items is null, the code falls back to an empty sequence, which
            // gives a media document with no entries.
            var mediaLocations = locations?.Items?.ToArray() ?? Enumerable.Empty<RichMediaLocationsRichMediaLocation>() as IReadOnlyCollection<RichMediaLocationsRichMediaLocation>;

            // URLs that differ only in case collapse to one entry; for example, "A.jpg" and
            // "a.jpg" yield a single MediaDto.
            var entryMedia = new EntryMediaDto
            {
                RecordId = recordId.ToString(),
                Media = mediaLocations.OrEmpty()
                    .Distinct(x => x.Url, StringComparer.OrdinalIgnoreCase)
                    .Select(CreateMediaDto).ToArray()
            };

            var serializableDto = MediaExtender(entryMedia, mediaLocations);

            // The document name is "m_" followed by the record id, so record 42 gives "m_42"; the
            // staging type is supplied by the caller.
            return new StagingDocument(string.Format("m_{0}", recordId),
                _serializer.Serialize(serializableDto),
                stagingType,
                context.StoreId,
                context.Group,
                context.CurrentSet);
        }

        /// <summary>
        /// Percent-escapes in the URL are decoded before staging; for example, "img%20one.jpg"
        /// becomes "img one.jpg".
        /// </summary>
        private static MediaDto CreateMediaDto(RichMediaLocationsRichMediaLocation media)
        {
            return new MediaDto
            {
                AltText = media.AltText,
                Url = Uri.UnescapeDataString(media.Url)
            };
        }

        /// <summary>
        /// A parent id of 0 marks a root category and maps to null; a parent of 17 maps to "17".
        /// </summary>
        private string ParseParentCategory(long parentCategory)
        {
            if (parentCategory.Equals(0L))
                return null;

            return parentCategory.ToString();
        }

        /// <summary>
        /// This is an iterator: an empty translation list yields nothing. Otherwise it yields one
        /// "Name" property that holds every translation, each stored under its own language.
        /// </summary>
        private static IEnumerable<PropertyDto> CreatePropertyForName(IReadOnlyCollection<TextValueTranslation> nameTranslations)
        {
            if (nameTranslations.Count < 1)
                yield break;

            var lv = new LocalizedValue();
            foreach (var translation in nameTranslations)
                lv.Add(translation.Text, translation.Language);

            yield return new PropertyDto
            {
                KeyName = "Name",
                PropertyType = PropertyType.String,
                Value = lv
            };
        }

        /// <summary>
        /// The type and the value are read from the same typed slot, so a property with only
        /// IntegerValue set becomes an Integer holding that int.
        /// </summary>
        private PropertyDto CreatePropertyDto(CommerceProperty property)
        {
            var lv = new LocalizedValue();
            lv.Add(ParsePropertyValue(property.Value), _defaultLanguage);

            return new PropertyDto
            {
                KeyName = property.Key,
                Value = lv,
                PropertyType = ParsePropertyType(property.Value)
            };
        }

        /// <summary>
        /// The type comes from the attribute's declared DataType, not from the runtime class of its
        /// value.
        /// </summary>
        private PropertyDto CreatePropertyDto(AttributeCategory property)
        {
            var lv = new LocalizedValue();
            lv.Add(ParsePropertyValue(property.CategoryAttributeValue), _defaultLanguage);

            return new PropertyDto
            {
                KeyName = property.KeyName,
                Value = lv,
                PropertyType = ParsePropertyType(property)
            };
        }

        /// <summary>
        /// Slots are checked in a fixed order and the first non-null one wins, so if both
        /// BooleanValue and StringValue are set, the result is Boolean. If none is set, the result
        /// is Unknown.
        /// </summary>
        private static PropertyType ParsePropertyType(CommercePropertyValue value)
        {
            if (value.BooleanValue != null)
                return PropertyType.Boolean;

            if (value.ByteValue != null)
                return PropertyType.Byte;

            if (value.DateTimeOffsetValue != null)
                return PropertyType.DateTime;

            if (value.DecimalValue != null)
                return PropertyType.Decimal;

            if (value.IntegerValue != null)
                return PropertyType.Integer;

            if (value.LongValue != null)
                return PropertyType.Long;

            if (value.StringValue != null)
                return PropertyType.String;

            return PropertyType.Unknown;
        }

        /// <summary>
        /// TrueFalse is mapped explicitly. Every other DataType is matched to PropertyType by enum
        /// member name, and Enum.Parse throws ArgumentException when no member has that name.
        /// </summary>
        private static PropertyType ParsePropertyType(AttributeCategory property)
        {
            if (property.DataType == AttributeDataType.TrueFalse)
                return PropertyType.Boolean;

            return (PropertyType)Enum.Parse(typeof(PropertyType), property.DataType.ToString());
        }

        /// <summary>
        /// Unwraps known attribute value subclasses to their raw value. An unrecognised subclass is
        /// returned as the wrapper itself, and a null input returns null.
        /// </summary>
        private static object ParsePropertyValue(AttributeValueBase value)
        {
            var v = value as AttributeCurrencyValue;
            if (v != null)
                return v.CurrencyValue;

            var d = value as AttributeDateTimeOffsetValue;
            if (d != null)
                return d.Value;

            var f = value as AttributeFloatValue;
            if (f != null)
                return f.Value;

            var i = value as AttributeIntValue;
            if (i != null)
                return i.Value;

            var t = value as AttributeTextValue;
            if (t != null)
                return t.TextValue;

            var b = value as AttributeBooleanValue;
            if (b != null)
                return b.Value;

            var m = value as AttributeRichMediaValue;
            if (m != null)
                return m.Value;
            
            return value;
        }

        /// <summary>
        /// Checks the slots in the same order as ParsePropertyType, so the value returned matches
        /// the reported type. If no slot is set, the wrapper itself is returned while the type is
        /// Unknown.
        /// </summary>
        private static object ParsePropertyValue(CommercePropertyValue value)
        {
            if (value.BooleanValue != null)
                return value.BooleanValue;

            if (value.ByteValue != null)
                return value.ByteValue;

            if (value.DateTimeOffsetValue != null)
                return value.DateTimeOffsetValue;

            if (value.DecimalValue != null)
                return value.DecimalValue;

            if (value.IntegerValue != null)
                return value.IntegerValue;

            if (value.LongValue != null)
                return value.LongValue;

            if (value.StringValue != null)
                return value.StringValue;

            return value;
        }

        /// <summary>
        /// Only the record id is set here; any name or properties must come from the store
        /// extenders applied in StoreExtender.
        /// </summary>
        private static StoreDto CreateStoreDto(string storeId)
        {
            return new StoreDto
            {
                Name = null,
                RecordId = storeId,
                Properties = new Collection<IPropertyDto>()
            };
        }
    }
}
