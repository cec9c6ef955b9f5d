using Newtonsoft.Json;
using ZENRIVAN.ResourceSystem.Common;

namespace ZENRIVAN.ResourceSystem.Example.CallerParts
{
    /// <summary>
    /// JSON through Newtonsoft.Json, which also fills collections that have no public setter.
    /// </summary>
    public class JsonSerializer : ISerializer
    {
        public TObject Deserialize<TObject>(string data)
        {
            return JsonConvert.DeserializeObject<TObject>(data);
        }

        public string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }
}
