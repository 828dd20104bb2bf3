/*
 * Contract for running the catalog import for a context under a profiling item, with the option to
 * leave the changed-products session open.
 */
using Prinerio.Storefront.Connector.Diagnostics;

namespace Prinerio.Storefront.Connector.AX2012CU12.Staging
{
    public interface ICatalogStaging
    {
        void Run(ImportContext context, IRuntimeProfilingItem profilingItem, bool endReadChangedProducts = true);
    }
}
