using Newtonsoft.Json;

namespace SyveRel.Utils
{
    public static class JSONHelper
    {
        public static string Serializar(object objeto)
        {
            return JsonConvert.SerializeObject(objeto);
        }

        public static T Desserializar<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
