// A stand-in of the MyInvois API, for trying and testing the eInvoice library. It is not the real server: it serves
// the endpoints that the library calls on plain HTTP, and computes each answer from the taxpayers read from its data
// file and the documents submitted since it started. Sign-in is not rebuilt: any bearer token that isn't empty is taken.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MyInvois
{
    public class MyInvoisServer : IDisposable
    {
        private static readonly string[] idTypes = { "NRIC", "BRN", "PASSPORT", "ARMY" };

        private static readonly Dictionary<string, string> typeNames = new Dictionary<string, string>
        {
            { "01", "Invoice" }, { "02", "Credit Note" }, { "03", "Debit Note" }, { "04", "Refund Note" },
            { "11", "Self-billed Invoice" }, { "12", "Self-billed Credit Note" },
            { "13", "Self-billed Debit Note" }, { "14", "Self-billed Refund Note" }
        };

        private readonly HttpListener listener = new HttpListener();
        private readonly JArray taxpayers;
        private readonly Dictionary<string, JObject> documents = new Dictionary<string, JObject>();
        private readonly Dictionary<string, DateTime> submissions = new Dictionary<string, DateTime>();

        public MyInvoisServer(string url, string taxpayersFile)
        {
            taxpayers = JArray.Parse(File.ReadAllText(taxpayersFile));
            listener.Prefixes.Add(url);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            int status;
            JToken answer;
            try
            {
                lock (documents)
                {
                    status = Answer(context.Request, out answer);
                }
            }
            catch (Exception e)
            {
                status = 500;
                answer = new JObject { ["error"] = e.Message };
            }
            context.Response.StatusCode = status;
            if (answer != null)
            {
                var bytes = Encoding.UTF8.GetBytes(answer.ToString());
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }

        private int Answer(HttpListenerRequest request, out JToken answer)
        {
            answer = null;
            var authorization = request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ") || authorization.Substring(7).Trim() == "")
            {
                return 401;
            }

            var route = request.HttpMethod + " " + request.Url.AbsolutePath.TrimEnd('/');
            Match match = null;
            bool Is(string pattern) => (match = Regex.Match(route, "^" + pattern + "$")).Success;
            string Argument() => Uri.UnescapeDataString(match.Groups[1].Value);

            if (Is("GET /api/v1.0/taxpayer/search/tin"))
            {
                var status = FindTaxpayer(request.QueryString, null, out var taxpayer);
                answer = status == 200 ? new JObject { ["tin"] = taxpayer["tin"] } : null;
                return status;
            }
            if (Is("GET /api/v1.0/taxpayer/validate/([^/]+)"))
            {
                return FindTaxpayer(request.QueryString, Argument(), out _);
            }
            if (Is("POST /api/v1.0/documentsubmissions"))
            {
                return Submit(ReadBody(request), out answer);
            }
            if (Is("GET /api/v1.0/documents/([^/]+)/(raw|details)"))
            {
                var raw = match.Groups[2].Value == "raw";
                if (!documents.TryGetValue(Argument(), out var document) || raw && (string)document["status"] == "Invalid")
                {
                    return 404;
                }
                var copy = (JObject)document.DeepClone();
                if (raw)
                {
                    copy.Remove("validationResults");
                    copy["longID"] = copy["longId"];
                    copy.Remove("longId");
                }
                else
                {
                    copy.Remove("document");
                }
                answer = copy;
                return 200;
            }
            if (Is("PUT /api/v1.0/documents/state/([^/]+)/state"))
            {
                return Cancel(Argument(), ReadBody(request), out answer);
            }
            if (Is("GET /api/v1.0/taxpayers/qrcodeinfo/(.+)"))
            {
                var taxpayer = (JObject)taxpayers.FirstOrDefault(t => (string)t["qrCodeText"] == Argument())?.DeepClone();
                taxpayer?.Remove("qrCodeText");
                answer = taxpayer;
                return taxpayer == null ? 404 : 200;
            }
            return 404;
        }

        private int FindTaxpayer(NameValueCollection query, string tin, out JToken taxpayer)
        {
            string idType = query["idType"], idValue = query["idValue"];
            taxpayer = taxpayers.FirstOrDefault(t => (string)t["idType"] == idType && (string)t["idNumber"] == idValue
                && (tin == null || (string)t["tin"] == tin));
            return !idTypes.Contains(idType) || string.IsNullOrEmpty(idValue) ? 400 : taxpayer == null ? 404 : 200;
        }

        private int Submit(JObject body, out JToken answer)
        {
            answer = null;
            var sent = Field(body, "documents") as JArray;
            if (sent == null || sent.Count == 0)
            {
                return 400;
            }
            var now = DateTime.UtcNow;
            var hashes = string.Join(",", sent.Select(d => ((string)Field(d, "documentHash"))?.ToUpperInvariant()).OrderBy(h => h));
            if (submissions.TryGetValue(hashes, out var submitted) && now - submitted < TimeSpan.FromMinutes(10))
            {
                return 422;
            }
            submissions[hashes] = now;

            var submissionUid = NewId();
            var accepted = new JArray();
            var rejected = new JArray();
            foreach (var sentDocument in sent)
            {
                var codeNumber = (string)Field(sentDocument, "codeNumber");
                var error = Read(sentDocument, codeNumber, out var document);
                if (error != null)
                {
                    rejected.Add(new JObject { ["invoiceCodeNumber"] = codeNumber, ["error"] = error });
                    continue;
                }
                var uuid = NewId();
                document["uuid"] = uuid;
                document["submissionUid"] = submissionUid;
                document["dateTimeReceived"] = now;
                document["createdByUserId"] = document["issuerTin"];
                document["documentStatusReason"] = null;
                document["cancelDateTime"] = null;
                document["rejectRequestDateTime"] = null;
                // This stub validates at once, inside the submission, so details read right after
                // submitting already show Valid or Invalid. The real MyInvois API validates after
                // it accepts a submission, and until then a document can show Submitted.
                Validate(document, now);
                documents[uuid] = document;
                accepted.Add(new JObject { ["uuid"] = uuid, ["invoiceCodeNumber"] = codeNumber ?? (string)document["internalId"] });
            }
            answer = new JObject { ["submissionUid"] = submissionUid, ["acceptedDocuments"] = accepted, ["rejectedDocuments"] = rejected };
            return 202;
        }

        // Returns the error that rejects a submitted document, or null with the document read from it.
        private static JObject Read(JToken sent, string codeNumber, out JObject document)
        {
            document = null;
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String((string)Field(sent, "document") ?? "");
            }
            catch (FormatException)
            {
                return Error("InvalidBase64", "The document is not valid base64", codeNumber, "document");
            }
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), (string)Field(sent, "documentHash"), StringComparison.OrdinalIgnoreCase))
            {
                return Error("HashMismatch", "The document hash does not match the document", codeNumber, "documentHash");
            }
            // Only JSON documents are read in this stub, while the real MyInvois API also takes
            // documents in XML.
            if (!string.Equals((string)Field(sent, "format"), "JSON", StringComparison.OrdinalIgnoreCase))
            {
                return Error("UnsupportedFormat", "The document format is not JSON", codeNumber, "format");
            }
            var text = Encoding.UTF8.GetString(bytes);
            try
            {
                document = ReadInvoice(text);
            }
            catch (Exception e)
            {
                return Error("InvalidStructure", "The document can't be read as an invoice: " + e.Message, codeNumber, "document");
            }
            document["document"] = text;
            return null;
        }

        private static JObject ReadInvoice(string text)
        {
            var invoice = JObject.Parse(text)["Invoice"][0];
            var supplier = invoice["AccountingSupplierParty"][0]["Party"][0];
            var customer = invoice["AccountingCustomerParty"][0]["Party"][0];
            var totals = invoice["LegalMonetaryTotal"][0];
            var typeCode = (string)Value(invoice, "InvoiceTypeCode");
            if (!typeNames.TryGetValue(typeCode, out var typeName))
            {
                throw new FormatException("unknown InvoiceTypeCode " + typeCode);
            }
            var issued = (string)Value(invoice, "IssueDate") + "T" + (string)Value(invoice, "IssueTime");
            return new JObject
            {
                ["internalId"] = Value(invoice, "ID"),
                ["typeName"] = typeName,
                ["typeVersionName"] = invoice["InvoiceTypeCode"][0]["listVersionID"],
                ["issuerTin"] = Tin(supplier),
                ["issuerName"] = Value(supplier["PartyLegalEntity"][0], "RegistrationName"),
                ["receiverId"] = Tin(customer),
                ["receiverName"] = Value(customer["PartyLegalEntity"][0], "RegistrationName"),
                ["dateTimeIssued"] = DateTime.Parse(issued, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal),
                ["totalExcludingTax"] = (decimal)Value(totals, "TaxExclusiveAmount"),
                ["totalDiscount"] = totals["AllowanceTotalAmount"] == null ? 0m : (decimal)Value(totals, "AllowanceTotalAmount"),
                ["totalNetAmount"] = (decimal)Value(totals, "LineExtensionAmount"),
                ["totalPayableAmount"] = (decimal)Value(totals, "PayableAmount")
            };
        }

        // Each value of MyInvois' UBL JSON is the "_" of the first element of its array.
        private static JToken Value(JToken node, string name)
        {
            return node[name]?[0]?["_"] ?? throw new FormatException(name + " is missing");
        }

        private static JToken Tin(JToken party)
        {
            var id = party["PartyIdentification"].Select(p => p["ID"][0]).FirstOrDefault(i => (string)i["schemeID"] == "TIN");
            return id?["_"] ?? throw new FormatException("the party's TIN is missing");
        }

        private void Validate(JObject document, DateTime now)
        {
            // This stub checks only the issuer's and the receiver's TINs against its data file,
            // while the real API runs more checks on a document, such as its structure.
            var steps = new JArray(
                Step("Step01-Issuer TIN Validator", (string)document["issuerTin"], "issuerTin"),
                Step("Step02-Receiver TIN Validator", (string)document["receiverId"], "receiverId"));
            var valid = steps.All(s => (string)s["status"] == "Valid");
            document["status"] = valid ? "Valid" : "Invalid";
            document["longId"] = valid ? NewId() + NewId() : null;
            document["dateTimeValidated"] = valid ? now : (DateTime?)null;
            document["validationResults"] = new JObject { ["status"] = document["status"], ["validationSteps"] = steps };
        }

        private JObject Step(string name, string tin, string propertyPath)
        {
            var known = taxpayers.Any(t => (string)t["tin"] == tin);
            return new JObject
            {
                ["name"] = name,
                ["status"] = known ? "Valid" : "Invalid",
                ["error"] = known ? null : Error("InvalidTIN", string.Format("The TIN '{0}' is not a registered taxpayer's", tin), propertyPath, propertyPath)
            };
        }

        private int Cancel(string uuid, JObject body, out JToken answer)
        {
            answer = null;
            if (!documents.TryGetValue(uuid, out var document))
            {
                return 404;
            }
            var now = DateTime.UtcNow;
            var reason = (string)Field(body, "reason");
            var details = new JArray();
            if ((string)Field(body, "status") != "cancelled")
            {
                details.Add(Error("InvalidStatus", "The new status must be 'cancelled'", "status"));
            }
            if (string.IsNullOrWhiteSpace(reason))
            {
                details.Add(Error("MissingReason", "A reason for the cancellation is required", "reason"));
            }
            if ((string)document["status"] != "Valid")
            {
                details.Add(Error("IncorrectState", string.Format("The document is {0} and can't be cancelled", document["status"]), uuid));
            }
            else if (now - (DateTime)document["dateTimeValidated"] > TimeSpan.FromHours(72))
            {
                details.Add(Error("OperationPeriodOver", "The 72 hours to cancel the document are over", uuid));
            }
            if (details.Count > 0)
            {
                answer = new JObject { ["error"] = Error("BadArgument", "The document can't be cancelled", uuid, details: details) };
                return 400;
            }
            document["status"] = "Cancelled";
            document["cancelDateTime"] = now;
            document["documentStatusReason"] = reason;
            answer = new JObject { ["uuid"] = uuid, ["status"] = "Cancelled" };
            return 200;
        }

        private static JObject Error(string code, string message, string target, string propertyPath = null, JArray details = null)
        {
            return new JObject { ["code"] = code, ["message"] = message, ["target"] = target, ["propertyPath"] = propertyPath, ["details"] = details };
        }

        // Request bodies are read whatever the case of their property names.
        private static JToken Field(JToken node, string name)
        {
            return (node as JObject)?.GetValue(name, StringComparison.OrdinalIgnoreCase);
        }

        private static JObject ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream))
            {
                try
                {
                    return JObject.Parse(reader.ReadToEnd());
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        private static string NewId()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 26).ToUpperInvariant();
        }
    }
}
