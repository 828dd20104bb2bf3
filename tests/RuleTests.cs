using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Dynamics.Commerce.Runtime.DataModel;
using Prinerio.Storefront.Connector.AX2012CU12.Staging;
using Prinerio.Storefront.Connector.AX2012CU12.Staging.Extenders;
using Prinerio.Storefront.Connector.AX2012CU12.Staging.Extensions;
using Prinerio.Storefront.Connector.Common.Catalog;
using Prinerio.Storefront.Connector.Diagnostics;
using Prinerio.Storefront.Connector.Settings;
using Xunit;

namespace Prinerio.Storefront.Connector.AX2012CU12.Tests
{
    public class RuleTests
    {
        [Theory]
        [InlineData("commerceRuntime")]
        [InlineData("CommerceRuntimeConnectionString")]
        public void CommerceRuntimeFactoryRefusesAConfigWithoutItsSectionOrConnectionString(string missing)
        {
            // Drops every line containing the given text. Contains is case-sensitive, so the
            // lowercase commerceRuntime does not match text spelled
            // CommerceRuntimeConnectionString.
            using var host = new TestHost(config => string.Join("\n", config.Split('\n').Where(line => !line.Contains(missing))));

            // Assert.Throws demands exactly ArgumentException. A derived type such as
            // ArgumentNullException would fail the test.
            Assert.Throws<ArgumentException>(() => new CommerceRuntimeFactory(host.Configuration, host.Container.GetInstance<IChannelConfiguration>()));
        }

        [Fact]
        public void PublishChannelRefusesAStatusOtherThanSucceededOrPartiallySucceeded()
        {
            using var host = new TestHost();
            host.Edit(channel => channel.PublishStatus = OnlineChannelPublishStatusType.FailedQueueing);

            // Assert.Throws<Exception> passes only for an exception whose type is exactly
            // Exception, not a subclass.
            Assert.Throws<Exception>(() => host.Container.GetInstance<ICustomPublisher>().PublishChannel(host.Context.StoreId));
            // The refused call must leave the status as it was.
            Assert.Equal(OnlineChannelPublishStatusType.FailedQueueing, host.Channel().PublishStatus);
        }

        [Theory]
        [InlineData(true, OnlineChannelPublishStatusType.FailedQueueing)]
        [InlineData(false, OnlineChannelPublishStatusType.PartiallySucceeded)]
        public void AFailedCategoryReadStopsTheRunAndFailsTheChannelOnlyWhenAsked(bool failChannelOnError, OnlineChannelPublishStatusType expectedStatus)
        {
            using var host = new TestHost();
            // Swaps in the publisher whose category read always throws, so channel staging fails
            // partway.
            host.Container.Configure(c => c.For<ICustomPublisher>().Use<FailingCategoriesPublisher>());

            // Run's third argument is failChannelOnError. The exception reaches the caller
            // whichever value is passed.
            var error = Assert.Throws<InvalidOperationException>(() =>
                host.Container.GetInstance<IChannelStaging>().Run(host.Context, new RuntimeProfilingItem(), failChannelOnError));

            // Nothing reaches staging in either case.
            Assert.Empty(host.Staged.Documents);
            // Passing true leaves the channel FailedQueueing, and passing false leaves it
            // PartiallySucceeded.
            Assert.Equal(expectedStatus, host.Channel().PublishStatus);
            // The error text appears in the status message only when the channel is failed. A null
            // message counts as not containing it, through ?? false.
            Assert.Equal(failChannelOnError, host.Channel().PublishStatusMessage?.Contains(error.Message) ?? false);
        }

        [Fact]
        public void ListingIdentitiesWithNullStringsAreEqual()
        {
            // ListId and the other strings stay null on both, and equality is expected to treat
            // them as equal.
            var identity = new ListingIdentity { ProductId = 1, CatalogId = 2 };
            var same = new ListingIdentity { ProductId = 1, CatalogId = 2 };

            // The cast makes the call go to Equals(object).
            Assert.True(identity.Equals((object)same));
            Assert.Equal(identity.GetHashCode(), same.GetHashCode());
            // A ListId of "1" against null must make the two unequal.
            Assert.False(identity.Equals(new ListingIdentity { ProductId = 1, CatalogId = 2, ListId = "1" }));
        }

        [Fact]
        public void DeletionsAreTheListingsWhoseProductIsNotInTheirCatalogBatchByBatch()
        {
            // Deletions are read three listings at a time here, so the eight listings below span
            // batches of 3, 3 and 2.
            using var host = new TestHost(config => config.Replace("deletedListingsPageSize=\"2\"", "deletedListingsPageSize=\"3\""));
            // Each tuple is (ProductId, CatalogId, LanguageId), as the Select below maps them.
            var listings = new[] { (5637146003, 5637145326, "en-us"), (5637146003, 5637145326, "de-de"), (999, 5637145326, "en-us"),
                (5637146101, 5637145326, "en-us"), (999, 5637145326, "de-de"), (998, 5637145326, "en-us"),
                (5637146001, 5637145326, "de-de"), (5637146001, 5637145327, "en-us") };
            // Each listing is added to the test channel with its ChannelListingId set to the
            // product id as text.
            host.Edit(channel => channel.Listings.AddRange(listings.Select(x => new ListingPublishStatus
            {
                ChannelId = TestHost.ChannelId, ProductId = x.Item1, CatalogId = x.Item2, LanguageId = x.Item3, ChannelListingId = x.Item1.ToString()
            })));

            var deletions = host.Container.GetInstance<ICustomPublisher>().GetDeletions(host.Context.StoreId);

            // The result is the listings whose product is not in their catalog, in the order they
            // were added. 5637146001 is kept under catalog 5637145326 but deleted under
            // 5637145327, so the product and catalog pair decides, not the product alone.
            Assert.Equal(new[] { (999L, 5637145326L, "en-us"), (999, 5637145326, "de-de"), (998, 5637145326, "en-us"), (5637146001, 5637145327, "en-us") },
                deletions.Select(x => (x.ProductId, x.CatalogId, x.LanguageId)));
        }

        [Fact]
        public void ExtractVariantMapGivesEachKitVariantsComponentsOrNothing()
        {
            // KitComponentKeyList = { ... } is a collection initializer, so it adds to the list
            // the object already holds instead of assigning a new one.
            var kit = new Product { CompositionInformation = new ProductCompositionInformation { KitDefinition = new KitDefinition
            {
                KitVariantToComponentMap = new List<KitVariantContent> { new KitVariantContent { KitVariantId = 7, KitComponentKeyList = { new KitComponentKey { DistinctProductId = 70 }, new KitComponentKey { DistinctProductId = 71 } } } }
            } } };

            var variantMap = kit.ExtractVariantMap();

            // Variant 7 must be the only entry with key 7 and must map to 70 and 71 in that order.
            Assert.Equal(new long[] { 70, 71 }, Assert.Single(variantMap, x => x.Key == 7).Value);
            // A kit definition with no variant map set must give an empty map. A null map would
            // make Assert.Empty throw.
            Assert.Empty(new Product { CompositionInformation = new ProductCompositionInformation { KitDefinition = new KitDefinition() } }.ExtractVariantMap());
        }

        [Fact]
        public void ExtendersRunInRegistrationOrderEachOnThePreviousResult()
        {
            using var host = new TestHost();
            // Adds two store extenders in this order.
            host.Container.Configure(c =>
            {
                c.For<IStagingStoreExtender>().Add(new NamingStoreExtender("first"));
                c.For<IStagingStoreExtender>().Add(new NamingStoreExtender("second"));
            });

            // Casts to the concrete class to reach StoreExtender.
            var staging = (ChannelStaging)host.Container.GetInstance<IChannelStaging>();

            // "store first second" shows that the first extender ran on the original and the
            // second on its result. Running only the second on the original would give "store
            // second".
            Assert.Equal("store first second", ((StoreDto)staging.StoreExtender(new StoreDto { Name = "store" })).Name);
        }

        /// <summary>
        /// Changes only the category read of CustomPublisher. The container builds it through this
        /// constructor once ICustomPublisher is mapped to it.
        /// </summary>
        public class FailingCategoriesPublisher : CustomPublisher
        {
            public FailingCategoriesPublisher(ICommerceRuntimeFactory commerceRuntimeFactory, System.Configuration.Configuration configuration, Configuration.ICrtConfiguration crtConfiguration)
                : base(commerceRuntimeFactory, configuration, crtConfiguration)
            {
            }

            protected override PagedResult<Category> GetCategoriesInternal(long channelId, QueryResultSettings getCategoriesCriteria)
            {
                // Throws on every call, whatever the channel or criteria.
                throw new InvalidOperationException("The category hierarchy could not be read.");
            }
        }

        private class NamingStoreExtender : IStagingStoreExtender
        {
            private readonly string _name;

            public NamingStoreExtender(string name)
            {
                _name = name;
            }

            /// <summary>
            /// Returns a new StoreDto carrying only the new name, so any other store fields are
            /// dropped; the test checks only Name.
            /// </summary>
            public IStoreDto Extend(IStoreDto storeDto)
            {
                // Appends a space and this extender's name, for example "store" becomes "store
                // first".
                return new StoreDto { Name = $"{((StoreDto)storeDto).Name} {_name}" };
            }
        }
    }
}
