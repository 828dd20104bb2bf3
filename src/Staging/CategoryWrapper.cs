/*
 * Pairs a commerce category with its attribute categories so that staging can build a category
 * node and its properties from one object.
 */
using System.Collections.Generic;
using Microsoft.Dynamics.Commerce.Runtime.DataModel;

namespace Prinerio.Storefront.Connector.AX2012CU12.Staging
{
    public class CategoryWrapper
    {
        public Category Category { get; set; }
        public List<AttributeCategory> AttributeCategories { get; set; }
    }
}
