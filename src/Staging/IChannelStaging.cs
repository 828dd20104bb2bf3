/*
 * Contract for running the channel import for a context under a profiling item, with the option to
 * mark the channel failed on error.
 */
using Prinerio.Storefront.Connector.Diagnostics;

namespace Prinerio.Storefront.Connector.AX2012CU12.Staging
{
    public interface IChannelStaging
    {
        void Run(ImportContext context, IRuntimeProfilingItem profilingItem, bool failChannelOnError = false);
    }
}
