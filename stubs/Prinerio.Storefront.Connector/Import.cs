// Stand-in for the connector framework's import steps: what the host hands each step it runs.
using Prinerio.Storefront.Connector.Diagnostics;

namespace Prinerio.Storefront.Connector
{
    public class ImportContext
    {
        public string StoreId { get; set; }
        public string Group { get; set; }
        public int CurrentSet { get; set; }
    }

    public interface IImportStep
    {
        string StepName { get; set; }

        void Execute(ImportContext context, IRuntimeProfilingItem profilingItem);
    }
}
