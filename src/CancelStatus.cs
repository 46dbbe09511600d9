/*
 * Wraps a JSON result object and copies its uuid and status fields into read-only string
 * properties.
 */
using Newtonsoft.Json.Linq;

namespace eInvoice
{
    public class CancelStatus
    {
        internal CancelStatus(JObject result)
        {
            dynamic data = result;
            UuId = data.uuid;
            Status = data.status;
        }

        public string UuId { get; private set; }
        public string Status { get; private set; }
    }
}
