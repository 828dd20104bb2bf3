/*
 * Contract for a hook that takes an entry media DTO and the rich media locations found for it, and
 * returns the media DTO to use from then on.
 */
using System.Collections.Generic;
using Prinerio.Storefront.Connector.Common.Catalog;
using Microsoft.Dynamics.Commerce.Runtime.DataModel;

namespace Prinerio.Storefront.Connector.AX2012CU12.Staging.Extenders
{
    public interface IStagingCatalogMediaExtender
    {
        IEntryMediaDto Extend(IEntryMediaDto entryMediaDto, IReadOnlyCollection<RichMediaLocationsRichMediaLocation> richMediaLocationsRichMediaLocation);
    }
}
