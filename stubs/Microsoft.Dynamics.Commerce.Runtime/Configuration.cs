// Stand-in for the Commerce Runtime's configuration: the section and the channel database it names.
using System;
using System.Configuration;
using System.Data.Common;

namespace Microsoft.Dynamics.Commerce.Runtime.Configuration
{
    public class CommerceRuntimeSection : ConfigurationSection
    {
    }

    public class CommerceRuntimeConfiguration
    {
        public CommerceRuntimeConfiguration(CommerceRuntimeSection section, string connectionString)
        {
            if (section == null)
                throw new ArgumentNullException(nameof(section));

            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            DatabasePath = (string)builder["Initial Catalog"];
        }

        /// <summary>
        /// The channel database file: the connection string's Initial Catalog.
        /// </summary>
        public string DatabasePath { get; }
    }
}
