/*
 * Builds validation results from a JSON object: the status string, and one ValidationStep per
 * validationSteps element, in the same order. The array is sized from Count before filling, so an
 * empty validationSteps gives an empty array rather than null.
 */
using Newtonsoft.Json.Linq;

namespace eInvoice
{
    public class ValidationResults
    {
        internal ValidationResults(JObject result)
        {
            dynamic json = result;
            Status = json.status;
            ValidationSteps = new ValidationStep[json.validationSteps.Count];
            for (int i = 0; i < json.validationSteps.Count; i++)
            {
                ValidationSteps[i] = new ValidationStep(json.validationSteps[i]);
            }
        }

        public string Status { get; private set; }
        public ValidationStep[] ValidationSteps { get; private set; }
    }
}
