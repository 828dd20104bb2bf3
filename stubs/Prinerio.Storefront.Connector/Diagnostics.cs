// Stand-in for the connector framework's profiling, with the host's item that runs what it monitors.
using System;

namespace Prinerio.Storefront.Connector.Diagnostics
{
    public interface IRuntimeProfilingItem
    {
        IRuntimeProfilingItem CreateSubItem(string name, int total = 0);

        void Monitor(Action action);

        T Monitor<T>(Func<T> function);
    }

    public class RuntimeProfilingItem : IRuntimeProfilingItem
    {
        public IRuntimeProfilingItem CreateSubItem(string name, int total = 0)
        {
            return new RuntimeProfilingItem();
        }

        public void Monitor(Action action)
        {
            action();
        }

        public T Monitor<T>(Func<T> function)
        {
            return function();
        }
    }
}
