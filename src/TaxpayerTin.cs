/*
 * Copies the tin field of a JSON result object into a read-only TIN string property.
 */
using Newtonsoft.Json.Linq;


namespace eInvoice
{
    public class TaxpayerTin
    {
        internal TaxpayerTin(JObject result)
        {
            dynamic data = result;
            TIN = data.tin;
        }

        public string TIN { get; private set; }
    }
}
