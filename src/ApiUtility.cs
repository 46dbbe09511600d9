/*
 * Static helpers that build URL-encoded query strings, form bodies or indented JSON from data,
 * read a stream into bytes, hash bytes with SHA-256 as hex, and turn a JSON error's details array
 * into Error objects. They keep no shared state.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web;

namespace eInvoice {
    internal static class ApiUtility {
        public static string PrepareQueryString(Dictionary<string, string> parameters) {
            return string.Join("&", parameters.Select(parameter => HttpUtility.UrlEncode(parameter.Key) + "=" + HttpUtility.UrlEncode(parameter.Value)));
        }

        public static byte[] PrepareFormContent(Dictionary<string, string> data) {
            using (var stream = new MemoryStream()) {
                using (var content = new FormUrlEncodedContent(data.AsEnumerable())) {
                    // Waits on the asynchronous copy so the encoded body is fully in the stream
                    // before ToArray reads it.
                    content.CopyToAsync(stream).Wait();
                }

                return stream.ToArray();
            }
        }

        public static string PrepareJsonContent(object data) {
            return JsonConvert.SerializeObject(data, Formatting.Indented);
        }

        public static byte[] ReadToEnd(Stream documentStream) {
            using (var content = new MemoryStream()) {
                documentStream.CopyTo(content);
                return content.ToArray();
            }
        }

        public static string ComputeHash(byte[] documentBytes) {
            using (var hasher = SHA256.Create()) {
                var hash = hasher.ComputeHash(documentBytes);
                // Each byte becomes two uppercase hex digits, so a 32-byte digest gives a
                // 64-character string.
                return string.Join(string.Empty, hash.Select(b => b.ToString("X2")));
            }
        }

        public static Error[] FillError(JObject value) {
            dynamic json = value;
            // A missing details property gives an empty array rather than null.
            var result = new Error[json.details != null ? json.details.Count : 0];

            for (var i = 0; i < result.Length; i++) {
                result[i] = new Error(json.details[i]);
            }

            return result;
        }
    }
}
