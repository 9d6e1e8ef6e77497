/*
 * Serializes any object to JSON text through one shared options instance whose relaxed encoder
 * leaves non-ASCII and HTML-sensitive characters unescaped.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Cloud.Public
{
    public static class JsonHelper
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        /// <summary>
        /// 对象转 JSON 文本
        /// </summary>
        public static string ModelToJson(object model)
        {
            return JsonSerializer.Serialize(model, Options);
        }
    }
}
