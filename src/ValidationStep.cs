/*
 * Reads one validation step's name and status from JSON; an Error is built only when the step
 * carries an error, so passing steps keep Error null.
 */
using Newtonsoft.Json.Linq;

namespace eInvoice
{
    public class ValidationStep
    {
        internal ValidationStep(JObject result)
        {
            dynamic step = result;
            Name = step.name;
            Status = step.status;
            Error = step.error != null ? new Error(step.error) : null;
        }

        public string Name { get; private set; }
        public string Status { get; private set; }
        public Error Error { get; private set; }
    }
}
