/*
 * Takes listings that arrive as strings, each holding a serialized array of ListingPublishStatus,
 * and flattens them into one sequence. Each listing is stamped with a publishing action status,
 * plus the error message for failures. The sequence is then passed to the custom publisher under
 * the store id read from the channel configuration when the repository is built.
 */
namespace Prinerio.Storefront.Connector.AX2012CU12
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Prinerio.Storefront.Connector.Catalog;
	using Prinerio.Storefront.Connector.Common;
	using Prinerio.Storefront.Connector.AX2012CU12.Staging;
	using Prinerio.Storefront.Connector.Settings;

	using ListingPublishStatus = Microsoft.Dynamics.Commerce.Runtime.DataModel.ListingPublishStatus;
	using ListingPublishingActionStatus = Microsoft.Dynamics.Commerce.Runtime.DataModel.ListingPublishingActionStatus;

	public class ProductListingRepository : IProductListingRepository
	{
		private readonly ISerializer _serializer;
		private readonly ICustomPublisher _customPublisher;
		/// <summary>
		/// The store id is read once in the constructor, so a later change to the channel
		/// configuration does not reach this repository.
		/// </summary>
		private readonly string _storeId;

		public ProductListingRepository(IChannelConfiguration channelConfiguration, ISerializer serializer, ICustomPublisher customPublisher)
		{
			if (channelConfiguration == null)
			{
				throw new ArgumentNullException(nameof(channelConfiguration));
			}

			this._serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
			this._customPublisher = customPublisher ?? throw new ArgumentNullException(nameof(customPublisher));
			this._storeId = channelConfiguration.StoreId;
		}

		public void StorePublishedIds(string catalogId, string language, IEnumerable<string> products)
		{
		}

		public void MarkListingsAsInProgress(params string[] serializedListings)
		{
			// SelectMany joins the arrays, so two strings holding 2 and 3 listings give 5
			// listings. The sequence is lazy, so nothing is deserialized until the publisher
			// enumerates it.
			var deserializedListings = serializedListings.SelectMany(x =>
				this._serializer.Deserialize<ListingPublishStatus[]>(x));
			this.UpdateListingPublishingStatus(deserializedListings, ListingPublishingActionStatus.InProgress);
		}

		public void MarkListingsAsFailed(string errorMessage, params string[] serializedListings)
		{
			var deserializedListings = serializedListings.SelectMany(x =>
				this._serializer.Deserialize<ListingPublishStatus[]>(x));
			this.UpdateListingPublishingStatus(deserializedListings, ListingPublishingActionStatus.Failed, errorMessage);
		}

		public void MarkListingsAsSuccess(params string[] serializedListings)
		{
			var deserializedListings = serializedListings.SelectMany(x =>
				this._serializer.Deserialize<ListingPublishStatus[]>(x));
			this.UpdateListingPublishingStatus(deserializedListings, ListingPublishingActionStatus.Done);
		}

		private void UpdateListingPublishingStatus(
			IEnumerable<ListingPublishStatus> listings,
			ListingPublishingActionStatus status,
			string errorMessage = null)
		{
			// Select is also deferred, so statuses are applied, and any deserialization errors are
			// raised, inside the publisher call; each further enumeration deserializes and updates
			// the listings again.
			var updatedListings = listings.Select(listing => UpdateListingPublishingStatus(listing, status, errorMessage));

			this._customPublisher.UpdateListingPublishingStatus(this._storeId, updatedListings);
		}

		/// <summary>
		/// Changes the listing in place and returns it. StatusMessage is overwritten only for
		/// Failed, so InProgress and Done keep whatever message was deserialized.
		/// </summary>
		private static ListingPublishStatus UpdateListingPublishingStatus(
			ListingPublishStatus listing,
			ListingPublishingActionStatus status,
			string errorMessage = null)
		{
			listing.PublishStatus = status;
			if (status == ListingPublishingActionStatus.Failed)
			{
				listing.StatusMessage = errorMessage;
			}

			return listing;
		}
	}
}
