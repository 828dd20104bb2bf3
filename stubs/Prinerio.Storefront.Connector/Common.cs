// Stand-in for the connector framework's common services, with the host's serializer over Newtonsoft.Json.
using Newtonsoft.Json;

namespace Prinerio.Storefront.Connector.Common
{
    public interface ISerializer
    {
        string Serialize(object value);

        T Deserialize<T>(string value);
    }

    public class NewtonsoftSerializer : ISerializer
    {
        public string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public T Deserialize<T>(string value)
        {
            return JsonConvert.DeserializeObject<T>(value);
        }
    }

    public interface IConnectionFactory
    {
    }

    public class SqlConnectionFactory : IConnectionFactory
    {
    }
}
