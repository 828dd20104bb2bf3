/*
 * Runs the module through TestHost and checks what each job leaves behind. Registration must read
 * its page sizes from the configuration. The channel step must stage the store, the category tree
 * and category media, then mark the channel Succeeded. The catalog step must stage changed
 * products first and, once a product is removed, only deletions. The listing repository's status
 * calls must be written back to the channel's listings. Run, Edit and Channel all act on the state
 * of the host the test built, in the order the test calls them.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Dynamics.Commerce.Runtime.DataModel;
using Newtonsoft.Json.Linq;
using Prinerio.Storefront.Connector.AX2012CU12.Configuration;
using Prinerio.Storefront.Connector.AX2012CU12.Example;
using Prinerio.Storefront.Connector.AX2012CU12.Staging;
using Prinerio.Storefront.Connector.Catalog;
using Prinerio.Storefront.Connector.Common;
using Prinerio.Storefront.Connector.Common.Staging;
using Xunit;

namespace Prinerio.Storefront.Connector.AX2012CU12.Tests
{
    public class JobTests
    {
        [Fact]
        public void RegistrationWiresTheModuleWithTheConfiguredPageSizes()
        {
            // The replacements only take effect if the configuration text holds each attribute
            // with the value 2. Three different targets show that each page size is read from its
            // own attribute.
            using var host = new TestHost(config => config
                .Replace("productListingPageSize=\"2\"", "productListingPageSize=\"3\"")
                .Replace("categoriesPageSize=\"2\"", "categoriesPageSize=\"4\"")
                .Replace("deletedListingsPageSize=\"2\"", "deletedListingsPageSize=\"5\""));

            var crtConfiguration = host.Container.GetInstance<ICrtConfiguration>();

            Assert.Equal((3, 4, 5), (crtConfiguration.ProductListingPageSize, crtConfiguration.CategoriesPageSize, crtConfiguration.DeletedListingsPageSize));
            Assert.IsType<ChannelStaging>(host.Container.GetInstance<IChannelStaging>());
            Assert.IsType<CatalogStaging>(host.Container.GetInstance<ICatalogStaging>());
            Assert.IsType<ProductListingRepository>(host.Container.GetInstance<IProductListingRepository>());
        }

        [Fact]
        public void ChannelStagingStagesStoreCategoryTreeAndMediaThenPublishesTheChannel()
        {
            using var host = new TestHost();

            host.Run<ChannelStagingStep>();

            var staged = host.Staged.Documents;
            // The expected order is the store, then the whole tree as one document, then one media
            // document per category in the tree's order, keyed m_ plus the category's record id.
            Assert.Equal(new[] { "store", "categories", "m_5637145001", "m_5637145002", "m_5637145003" }, staged.Select(x => x.Key));
            // By the key order asserted above, staged[1] is the categories document, and its JSON
            // holds the tree's Children array.
            var categories = JObject.Parse(staged[1].Content)["Children"];
            Assert.Equal(new[] { "5637145001", "5637145002", "5637145003" }, categories.Select(x => (string)x["RecordId"]));
            // The tree is staged as a flat list in which the second category names the first as
            // its parent by record id.
            Assert.Equal("5637145001", (string)categories[1]["ParentCategory"]);
            // The property order is checked exactly, so SortOrder and Name must come before
            // Material, Washable and Season.
            Assert.Equal(new[] { "SortOrder", "Name", "Material", "Washable", "Season" }, categories[0]["Properties"].Select(x => (string)x["KeyName"]));
            // The step is expected to finish by setting the channel to Succeeded.
            Assert.Equal(OnlineChannelPublishStatusType.Succeeded, host.Channel().PublishStatus);
        }

        [Fact]
        public void CatalogStagingStagesChangedProductsThenTheDeletionsOfRemovedOnes()
        {
            using var host = new TestHost();

            host.Run<CatalogStagingStep>();

            var staged = host.Staged.Documents;
            // The order is exact and includes duplicates. p_5637146003 occurs twice, 5637146002
            // takes the pk_ prefix, and each product's media follows it.
            Assert.Equal(new[] { "p_5637146001", "p_5637146003", "m_5637146001", "m_5637146101", "m_5637146102", "pk_5637146002", "p_5637146003", "m_5637146002" }, staged.Select(x => x.Key));
            // The first document's listings are keyed by language, each value being a JSON array
            // of listings.
            var listings = JObject.Parse(staged[0].Content)["SerializedListings"].ToObject<Dictionary<string, string>>();
            Assert.Equal(new[] { "en-us", "de-de" }, listings.Keys);
            // In the de-de listings, 5637146101 and 5637146102 come before 5637146001 itself.
            Assert.Equal(new long[] { 5637146101, 5637146102, 5637146001 }, JArray.Parse(listings["de-de"]).Select(x => (long)x["ProductId"]));
            // The run must leave a SyncAnchor channel property with the value "103".
            Assert.Equal("103", host.Channel().ChannelProperties.Single(x => x.Name == "SyncAnchor").Value);

            // Marks every listing from the first run as succeeded before the product is removed,
            // so the second run works from listings already marked done.
            host.Container.GetInstance<IProductListingRepository>().MarkListingsAsSuccess(Program.SerializedListings(staged));
            host.Edit(channel => channel.Products.RemoveAll(x => x.Product.RecordId == 5637146001));
            // The second run appends to this same list, so clearing it keeps the first run's
            // documents out of the assertions that follow.
            staged.Clear();
            host.Run<CatalogStagingStep>();

            // With product 5637146001 gone and nothing else edited, the second run is expected to
            // stage only deletions.
            Assert.All(staged, x => Assert.Equal(StagingType.ProductDeletion, x.Type));
            // The three ids from the removed product's listings are each deleted twice, giving one
            // deletion document per listing.
            Assert.Equal(new[] { "pd_5637146101", "pd_5637146102", "pd_5637146001", "pd_5637146101", "pd_5637146102", "pd_5637146001" }, staged.Select(x => x.Key));
            Assert.Equal(new long[] { 5637146003 }, host.Channel().Listings.Select(x => x.ProductId).Distinct());
            // 4 listings left plus 6 deletions matches the 10 listings one catalog run produces,
            // as counted in ListingStatusesAreWrittenToTheChannel.
            Assert.Equal(4, host.Channel().Listings.Count);
        }

        [Fact]
        public void CatalogStagingGivesAnImageWithoutLocationsAnEmptyMediaDocument()
        {
            using var host = new TestHost();
            // An image object holding no locations is the empty case under test.
            host.Edit(channel => channel.Products.Single(x => x.Product.RecordId == 5637146003).Product.Image = new RichMediaLocations());

            host.Run<CatalogStagingStep>();

            var media = host.Staged.Documents.Where(x => x.Key == "m_5637146003").ToArray();
            // Assert.All passes on an empty sequence, so this check is what proves that media
            // documents were staged at all.
            Assert.NotEmpty(media);
            // Each m_5637146003 document must carry Media as an empty array. A missing Media key
            // would give a null token, and Assert.Empty would then fail.
            Assert.All(media, x => Assert.Empty(JObject.Parse(x.Content)["Media"]));
        }

        [Fact]
        public void ListingStatusesAreWrittenToTheChannel()
        {
            using var host = new TestHost();
            host.Run<CatalogStagingStep>();
            // Program.SerializedListings is given the staged documents, and its result is passed
            // unchanged to each repository call below.
            var serializedListings = Program.SerializedListings(host.Staged.Documents);
            var repository = host.Container.GetInstance<IProductListingRepository>();

            repository.MarkListingsAsInProgress(serializedListings);
            // The Failed assertion below reaches every channel listing with these same strings, so
            // ten is the channel's whole listing count after one catalog run.
            Assert.Equal(10, host.Channel().Listings.Count(x => x.PublishStatus == ListingPublishingActionStatus.InProgress));

            repository.MarkListingsAsFailed("Refused by the storefront", serializedListings);
            // Failed must set both the status and the given message on every listing.
            Assert.All(host.Channel().Listings, x => Assert.Equal((ListingPublishingActionStatus.Failed, "Refused by the storefront"), (x.PublishStatus, x.StatusMessage)));

            // Success keeps the message each listing carries.
            repository.MarkListingsAsSuccess(host.Container.GetInstance<ISerializer>().Serialize(host.Channel().Listings));
            // The input here is the channel's own listings re-serialized, which already carry the
            // failure message. The status must still move to Done.
            Assert.All(host.Channel().Listings, x => Assert.Equal((ListingPublishingActionStatus.Done, "Refused by the storefront"), (x.PublishStatus, x.StatusMessage)));
        }
    }
}
