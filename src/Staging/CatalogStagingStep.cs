/*
 * Import step that hands the import context and profiling item to the catalog staging service,
 * passing true as the third argument; StepName is a settable label with no other use here.
 */
using System;
using Prinerio.Storefront.Connector.Diagnostics;

namespace Prinerio.Storefront.Connector.AX2012CU12.Staging
{
    public class CatalogStagingStep : IImportStep
    {
        private readonly ICatalogStaging _catalogStaging;

        public CatalogStagingStep(ICatalogStaging catalogStaging)
        {
            _catalogStaging = catalogStaging ?? throw new ArgumentNullException("catalogStaging");
        }

        public string StepName { get; set; }

        public void Execute(ImportContext context, IRuntimeProfilingItem profilingItem)
        {
            _catalogStaging.Run(context, profilingItem, true);
        }
    }
}
