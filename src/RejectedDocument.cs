/*
 * Reads a rejected document from a JSON object by dynamic access: its invoiceCodeNumber, and its
 * error wrapped in an Error.
 */
using Newtonsoft.Json.Linq;

namespace eInvoice {
    public class RejectedDocument {
        public string InvoiceCodeNumber { get; private set; }
        public Error Error { get; private set; }

        internal RejectedDocument(JObject result) {
            dynamic json = result;
            this.InvoiceCodeNumber = json.invoiceCodeNumber;
            this.Error = new Error(json.error);
        }
    }
}
