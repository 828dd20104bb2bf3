/*
 * Declares a single hook that takes an entry media DTO and a read-only collection of rich media
 * locations, and returns an entry media DTO.
 */
using System.Collections.Generic;
using Prinerio.Storefront.Connector.Common.Catalog;
using Microsoft.Dynamics.Commerce.Runtime.DataModel;

namespace Prinerio.Storefront.Connector.AX2012CU12.Staging.Extenders
{
    public interface IStagingChannelMediaExtender
    {
        IEntryMediaDto Extend(IEntryMediaDto mediaDto, IReadOnlyCollection<RichMediaLocationsRichMediaLocation> mediaLocations);
    }
}
