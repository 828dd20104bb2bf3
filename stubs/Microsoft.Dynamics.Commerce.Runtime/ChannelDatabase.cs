// Stand-in for the channel database: one JSON file, read whole and written whole.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Dynamics.Commerce.Runtime.DataModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Microsoft.Dynamics.Commerce.Runtime.Data
{
    public class ChannelDatabase
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            // Attribute values are stored under their own type.
            TypeNameHandling = TypeNameHandling.Auto,
            Formatting = Formatting.Indented,
            Converters = { new StringEnumConverter() }
        };

        public List<ChannelRow> Channels { get; set; } = new List<ChannelRow>();

        public ChannelRow Channel(long channelId)
        {
            return Channels.SingleOrDefault(c => c.ChannelId == channelId)
                ?? throw new KeyNotFoundException($"No channel {channelId} in the channel database.");
        }

        public static ChannelDatabase Load(string path)
        {
            return JsonConvert.DeserializeObject<ChannelDatabase>(File.ReadAllText(path), Settings);
        }

        /// <summary>
        /// Loads the file, applies the update and saves the file.
        /// </summary>
        public static void Update(string path, Action<ChannelDatabase> update)
        {
            var database = Load(path);
            update(database);
            File.WriteAllText(path, JsonConvert.SerializeObject(database, Settings));
        }
    }

    public class ChannelRow : OnlineChannel
    {
        public long ChannelId { get; set; }
        public string PublishStatusMessage { get; set; }
        public List<ProductCatalog> Catalogs { get; set; } = new List<ProductCatalog>();
        public List<Category> Categories { get; set; } = new List<Category>();
        public Dictionary<long, List<AttributeCategory>> CategoryAttributes { get; set; } = new Dictionary<long, List<AttributeCategory>>();
        public List<ProductRow> Products { get; set; } = new List<ProductRow>();
        public List<ListingPublishStatus> Listings { get; set; } = new List<ListingPublishStatus>();
    }

    public class ProductRow
    {
        public List<long> CatalogIds { get; set; } = new List<long>();
        public long ChangeVersion { get; set; }
        public Product Product { get; set; }
    }
}
