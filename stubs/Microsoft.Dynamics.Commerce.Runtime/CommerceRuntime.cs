// Stand-in for the Commerce Runtime: a runtime bound to one channel of the channel database file.
using System;
using Microsoft.Dynamics.Commerce.Runtime.Configuration;
using Microsoft.Dynamics.Commerce.Runtime.Data;

namespace Microsoft.Dynamics.Commerce.Runtime
{
    public class CommerceIdentity
    {
        /// <summary>
        /// This stub drops the roles, so no call is checked against them. The Commerce Runtime, by
        /// contrast, authorizes requests by the principal's roles.
        /// </summary>
        public CommerceIdentity(long channelId, string[] roles)
        {
            ChannelId = channelId;
        }

        public long ChannelId { get; }
    }

    public class CommercePrincipal
    {
        public CommercePrincipal(CommerceIdentity identity)
        {
            Identity = identity ?? throw new ArgumentNullException(nameof(identity));
        }

        public CommerceIdentity Identity { get; }
    }

    public class CommerceRuntime
    {
        private CommerceRuntime(CommerceRuntimeConfiguration configuration, long channelId)
        {
            Configuration = configuration;
            ChannelId = channelId;
        }

        public CommerceRuntimeConfiguration Configuration { get; }
        public long ChannelId { get; }

        public static CommerceRuntime Create(CommerceRuntimeConfiguration configuration, CommercePrincipal principal)
        {
            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration));

            return new CommerceRuntime(configuration, principal.Identity.ChannelId);
        }

        internal ChannelRow ReadChannel(long channelId)
        {
            return ChannelDatabase.Load(Configuration.DatabasePath).Channel(channelId);
        }

        internal void Write(Action<ChannelDatabase> write)
        {
            ChannelDatabase.Update(Configuration.DatabasePath, write);
        }
    }
}
