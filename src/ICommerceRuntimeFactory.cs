/*
 * Supplies the Commerce Runtime instance to use for a given channel id.
 */
using Microsoft.Dynamics.Commerce.Runtime;

namespace Prinerio.Storefront.Connector.AX2012CU12
{
    public interface ICommerceRuntimeFactory
    {
        CommerceRuntime GetRuntime(long channelId);
    }
}
