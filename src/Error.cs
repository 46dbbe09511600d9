/*
 * Builds an error record from a JSON result by copying its code, message, target and property
 * path, with nested errors kept as details.
 */
using Newtonsoft.Json.Linq;

namespace eInvoice
{
    public class Error
    {
        internal Error(JObject result)
        {
            dynamic data = result;
            Code = data.code;
            Message = data.message;
            Target = data.target;
            PropertyPath = data.propertyPath;
            // Details come from ApiUtility.FillError, which is given the whole result object.
            Details = ApiUtility.FillError(result);
        }

        public string Code { get; private set; }
        public string Message { get; private set; }
        public string Target { get; private set; }
        public string PropertyPath { get; private set; }
        public Error[] Details { get; private set; }
    }
}
