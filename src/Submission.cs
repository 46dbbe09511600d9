/*
 * Wraps a submission response JSON object, reading its submission UID and building arrays of
 * AcceptedDocument and RejectedDocument wrappers from the matching JSON arrays.
 */
using Newtonsoft.Json.Linq;

namespace eInvoice
{
    public class Submission
    {
        internal Submission(JObject result)
        {
            // Dynamic binding resolves the JSON property names at runtime rather than at compile
            // time.
            dynamic response = result;
            SubmissionUid = response.submissionUid;
            // Each array is sized from its JSON array's Count, so an empty JSON array yields a
            // zero-length array rather than null.
            AcceptedDocuments = new AcceptedDocument[response.acceptedDocuments.Count];
            for (int i = 0; i < response.acceptedDocuments.Count; i++)
            {
                AcceptedDocuments[i] = new AcceptedDocument(response.acceptedDocuments[i]);
            }
            RejectedDocuments = new RejectedDocument[response.rejectedDocuments.Count];
            for (int j = 0; j < response.rejectedDocuments.Count; j++)
            {
                RejectedDocuments[j] = new RejectedDocument(response.rejectedDocuments[j]);
            }
        }
        public string SubmissionUid { get; private set; }
        public AcceptedDocument[] AcceptedDocuments { get; private set; }
        public RejectedDocument[] RejectedDocuments { get; private set; }
    }
}
