/*
 * Turns a kit product's composition data into a map from each kit variant id to the distinct
 * product ids of its components.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Dynamics.Commerce.Runtime.DataModel;

namespace Prinerio.Storefront.Connector.AX2012CU12.Staging.Extensions
{
    public static class ProductExtensions
    {
        public static IDictionary<long, IEnumerable<long>> ExtractVariantMap(this Product productKit)
        {
            var compInfo = productKit.CompositionInformation;
            // Returns an empty map when the composition info, the kit definition or the variant
            // map is null or empty.
            if (compInfo?.KitDefinition?.KitVariantToComponentMap == null || !compInfo.KitDefinition.KitVariantToComponentMap.Any())
                return new Dictionary<long, IEnumerable<long>>();

            // ToDictionary throws on a repeated kit variant id, and each value is a lazy
            // projection over that variant's component key list.
            return compInfo.KitDefinition.KitVariantToComponentMap
                .ToDictionary(k => k.KitVariantId, v => v.KitComponentKeyList.Select(x => x.DistinctProductId));
        }
    }
}
