/*
 * Wraps a JSON result, copying its uuid and invoiceCodeNumber values into properties that only the
 * constructor sets.
 */
using Newtonsoft.Json.Linq;

namespace eInvoice {
    public class AcceptedDocument {
        public string Uuid { get; private set; }
        public string InvoiceCodeNumber { get; private set; }

        internal AcceptedDocument(JObject result) {
            dynamic json = result;
            this.Uuid = json.uuid;
            this.InvoiceCodeNumber = json.invoiceCodeNumber;
        }
    }
}
