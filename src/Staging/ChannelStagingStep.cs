/*
 * Import step that runs channel staging with failChannelOnError set to false. If reading
 * categories fails, the exception is rethrown without the publisher marking the channel failed.
 */
using System;
using Prinerio.Storefront.Connector.Diagnostics;

namespace Prinerio.Storefront.Connector.AX2012CU12.Staging
{
    public class ChannelStagingStep : IImportStep
    {
        private readonly IChannelStaging _channelStaging;

        public ChannelStagingStep(IChannelStaging channelStaging)
        {
            _channelStaging = channelStaging ?? throw new ArgumentNullException("channelStaging");
        }

        public string StepName { get; set; }

        public void Execute(ImportContext context, IRuntimeProfilingItem profilingItem)
        {
            _channelStaging.Run(context, profilingItem, failChannelOnError: false);
        }
    }
}
