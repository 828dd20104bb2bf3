/*
 * Contract for a hook that takes a category tree DTO along with the source categories and their
 * attributes keyed by category id, and returns the tree DTO to use from then on.
 */
using System.Collections.Generic;
using Prinerio.Storefront.Connector.Common.Catalog;
using Microsoft.Dynamics.Commerce.Runtime.DataModel;

namespace Prinerio.Storefront.Connector.AX2012CU12.Staging.Extenders
{
    public interface IStagingCategoryTreeExtender
    {
        ICategoryTreeDto Extend(ICategoryTreeDto categoryTreeDto,
            IReadOnlyCollection<Category> categories, IDictionary<long, IEnumerable<AttributeCategory>> attributesByCategory);
    }
}
