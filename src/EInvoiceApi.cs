/*
 * Wraps the eInvoice REST service in static blocking calls, each of which builds one
 * HttpWebRequest against a base address read once from the environment, sends it and turns the
 * reply into a typed result or an exception. Every method follows the same path: build the URL
 * from the path, query parameters or path values; set the caller's Authorization value with JSON
 * and English headers; write a JSON body for POST and PUT; then read the response. A success code
 * has its JSON body parsed into a JObject for a result type's constructor, and other codes become
 * plain exceptions with fixed messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace eInvoice
{
    /// <summary>
    /// Provides access to the eInvoice API.
    /// </summary>
    public static class EInvoiceApi
    {
        /// <summary>
        /// Defines the URL of the root of the service interface.
        /// </summary>
        private static readonly string baseUrl = Environment.GetEnvironmentVariable("EINVOICE_BASE_URL") ?? "https://api.myinvois.hasil.gov.my";

        /// <summary>
        /// This method validates the TIN value and name of the recipient. The TIN validation will be conducted integration
        /// between e-Invoice System and IRBM taxpayer database.
        /// </summary>
        /// <param name="authorization">The authorization header value, e.g. 'Bearer {Access_Token}'.</param>
        /// <param name="idType">Document type specified in input.
        /// Possible values: NRIC|BRN|PASSPORT|ARMY</param>
        /// <param name="idValue">The ID number corresponding with the ID Type.</param>
        /// <returns>The taxpayer's TIN.</returns>
        public static TaxpayerTin SearchTaxpayerTin(string authorization, string idType, string idValue)
        {
            // setup query parameters
            var queryParams = new Dictionary<string, string>
            {
                { "idType", idType },
                { "idValue", idValue }
            };

            // UriBuilder joins the fixed path with the query string that
            // ApiUtility.PrepareQueryString builds from both parameters, and null values are
            // passed to that helper as given.
            var builder = new UriBuilder($"{baseUrl}/api/v1.0/taxpayer/search/tin")
            {
                Query = ApiUtility.PrepareQueryString(queryParams)
            };

            // WebRequest.Create returns an HttpWebRequest for http and https addresses, so the
            // cast holds for such a base address; a base address with another scheme would produce
            // a different request type and the cast would throw.
            var request = (HttpWebRequest)WebRequest.Create(builder.ToString());
            request.Method = "GET";
            // The header value is sent exactly as given, so the caller must include the scheme,
            // for example the 'Bearer ' prefix before the token.
            request.Headers["Authorization"] = authorization;
            request.Accept = "application/json";
            request.Headers["Accept-Language"] = "en";
            request.ContentType = "application/json";
            // A GET carries no body, so the length is zero; the Content-Type header is still set,
            // as in every method of this class.
            request.ContentLength = 0;
            // Only WebException is caught. HttpWebRequest.GetResponse raises it for 4xx and 5xx
            // replies and for failures such as timeouts or unreachable hosts, so the status check
            // inside the try sees only success or redirect codes.
            try
            {
                // The using block disposes the response on every path, including the throw for an
                // unexpected status below.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // Only 200 counts as success here. Any other code that did not raise a
                    // WebException, such as 204, reaches the throw below, and because that
                    // exception is not a WebException the catch lets it pass to the caller
                    // unchanged.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (Stream stream = response.GetResponseStream())
                        using (StreamReader rdr = new StreamReader(stream))
                        using (JsonTextReader jr = new JsonTextReader(rdr))
                        {
                            // JObject.Load reads one JSON object and throws a JsonReaderException
                            // if the body is empty or its first token is not an object; typing it
                            // dynamic makes the constructor call below bind at run time.
                            dynamic taxpayerTin = JObject.Load(jr);
                            return new TaxpayerTin(taxpayerTin);
                        }
                    }

                    throw new Exception(string.Format("Unexpected status code '{0}'", response.StatusCode));
                }
            }
            catch (WebException ex)
            {
                using HttpWebResponse r = (HttpWebResponse)ex.Response;
                // ex.Response is null when no HTTP reply arrived, for example on a refused
                // connection or timeout, and then the original WebException is rethrown at the
                // end; the using declaration disposes a non-null error response and accepts null.
                if (r != null)
                {
                    // Each known status becomes a plain Exception with a fixed message; the error
                    // body is not read here, so the caller sees only that message and cannot tell
                    // causes apart beyond the status.
                    if (r.StatusCode == HttpStatusCode.BadRequest)
                    {
                        throw new Exception("Error in parameters");
                    }
                    else if (r.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new Exception("The operation is unauthorized");
                    }
                    else if (r.StatusCode == HttpStatusCode.NotFound)
                    {
                        throw new Exception("No TIN is found");
                    }
                    else
                    {
                        // Any other error status ends here with its enum name in the text, for
                        // example a 500 gives "Unexpected status code 'InternalServerError'"; a
                        // code with no HttpStatusCode member prints as its number.
                        throw new Exception(string.Format("Unexpected status code '{0}'", r.StatusCode));
                    }
                }
                // A bare rethrow keeps the original WebException and its stack trace when there
                // was no HTTP response to map.
                throw;
            }
        }

        /// <summary>
        /// This endpoint validates that the combination of TIN and ID number is valid in IRBM system.
        /// It can also be used to validate combination of TIN and BRN.
        /// </summary>
        /// <param name="authorization">The authorization header value, e.g. 'Bearer {Access_Token}'.</param>
        /// <param name="tin">TIN. For individual flagged by IRBM as non-active, System will check using NRIC/Passport/Army/BRN</param>
        /// <param name="idType">ID type on where the information shall be validated against. For Business, | SST: General Sales Tax</param>
        /// <param name="idValue">ID number. For business codes (NRIC|BRN|PASSPORT|ARMY).</param>
        public static void ValidateTaxpayerTin(string authorization, string tin, string idType, string idValue)
        {
            // setup query parameters
            var queryParams = new Dictionary<string, string>
            {
                { "idType", idType },
                { "idValue", idValue }
            };

            // The TIN is formatted into the path unchanged by this method, while the ID type and
            // value travel as query parameters built by ApiUtility.PrepareQueryString.
            var builder = new UriBuilder($"{baseUrl}/api/v1.0/taxpayer/validate/{tin}")
            {
                Query = ApiUtility.PrepareQueryString(queryParams)
            };

            var request = (HttpWebRequest)WebRequest.Create(builder.ToString());
            request.Method = "GET";
            request.Headers["Authorization"] = authorization;
            request.Accept = "application/json";
            request.Headers["Accept-Language"] = "en";
            request.ContentType = "application/json";
            request.ContentLength = 0;
            try
            {
                // The method returns nothing, so finishing without an exception is the only sign
                // that the service accepted the TIN and ID combination.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // Any success code other than 200 is treated as a failure and leaves as a
                    // plain Exception, which the catch below does not intercept.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception(string.Format("Unexpected status code '{0}'", response.StatusCode));
                    }
                }
            }
            catch (WebException ex)
            {
                using HttpWebResponse r = (HttpWebResponse)ex.Response;
                if (r != null)
                {
                    if (r.StatusCode == HttpStatusCode.BadRequest)
                    {
                        throw new Exception("Error in parameters");
                    }
                    else if (r.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new Exception("The operation is unauthorized");
                    }
                    else if (r.StatusCode == HttpStatusCode.NotFound)
                    {
                        // A 404 is how a non-matching TIN and ID pair is reported, so callers see
                        // a mismatch as an exception with this message rather than as a return
                        // value.
                        throw new Exception("The combination of TIN and ID is not found");
                    }
                    else
                    {
                        throw new Exception(string.Format("Unexpected status code '{0}'", r.StatusCode));
                    }
                }
                // Rethrown unchanged when no HTTP response exists.
                throw;
            }
        }

        /// <summary>
        /// Submits a document to the eInvoice service.
        /// </summary>
        /// <param name="authorization">The authorization header value, e.g. 'Bearer {Access_Token}'.</param>
        /// <param name="format">The format of the document.</param>
        /// <param name="documentStream">A stream containing the document contents.</param>
        /// <param name="codeNumber">Optional. A unique identifier for the document provided by the submitting system. It is most 
        /// likely the transaction number or S/N from the submitting system.</param>
        /// <returns>A <see cref="Submission"/> object describing the submission and its current status.</returns>
        public static Submission SubmitDocument(string authorization, string format, Stream documentStream, string codeNumber)
        {
            // The URL takes no query parameters; all inputs travel in the JSON body.
            var request = (HttpWebRequest)WebRequest.Create(string.Format("{0}/api/v1.0/documentsubmissions/", baseUrl));
            request.Method = "POST";
            request.Headers["Authorization"] = authorization;
            request.Accept = "application/json";
            request.Headers["Accept-Language"] = "en";
            request.ContentType = "application/json";
            // The whole stream is read into memory first because the same bytes feed both the hash
            // and the base64 text.
            var documentContent = ApiUtility.ReadToEnd(documentStream);
            // The hash is taken over the raw document bytes, not over the base64 text, so it is
            // computed from documentContent before encoding.
            var hash = ApiUtility.ComputeHash(documentContent);
            // Base64 turns every 3 bytes into 4 characters, padding the last group: a 3-byte
            // document becomes 4 characters and a 10-byte one becomes 16.
            var base64Document = Convert.ToBase64String(documentContent);
            // ApiUtility.PrepareJsonContent serialises this anonymous object into a body holding a
            // Documents array with exactly one entry; the property names on the wire depend on
            // that helper.
            var content = ApiUtility.PrepareJsonContent(new
            {
                Documents = new[]
                {
                    new
                    {
                        // CodeNumber is optional for the caller and is passed on even when null;
                        // how null appears in the JSON is decided by PrepareJsonContent.
                        Format = format,
                        Document = base64Document,
                        DocumentHash = hash,
                        CodeNumber = codeNumber
                    }
                }
            });
            // ContentLength must count bytes, not characters: a body of 99 ASCII characters plus
            // one 'é' is 100 characters but 101 UTF-8 bytes. A StreamWriter built without an
            // encoding writes UTF-8 with no byte order mark, so the bytes it sends match this
            // count.
            var contentBytes = Encoding.UTF8.GetBytes(content);
            request.ContentLength = contentBytes.Length;
            // The body is written before the try block, so a WebException raised while opening or
            // writing the request stream is not mapped to the messages below and reaches the
            // caller as raised. Disposing the writer closes the request stream, which completes
            // the body before GetResponse is called.
            using (var writer = new StreamWriter(request.GetRequestStream()))
            {
                writer.Write(content);
            }
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // Success here is 202 Accepted, not 200; a 200 reply would reach the
                    // unexpected-status throw below.
                    if (response.StatusCode == HttpStatusCode.Accepted)
                    {
                        using (Stream stream = response.GetResponseStream())
                        using (StreamReader rdr = new StreamReader(stream))
                        using (JsonTextReader jr = new JsonTextReader(rdr))
                        {
                            // The whole parsed reply is handed to the Submission constructor.
                            dynamic submission = JObject.Load(jr);
                            return new Submission(submission);
                        }
                    }

                    throw new Exception(string.Format("Unexpected status code '{0}'", response.StatusCode));
                }
            }
            catch (WebException ex)
            {
                using HttpWebResponse r = (HttpWebResponse)ex.Response;
                // This mapping lists the refusals for submission, namely 400, 401, 403 and 422;
                // 404 and the 5xx codes fall to the final else with their enum name.
                if (r != null)
                {
                    if (r.StatusCode == HttpStatusCode.BadRequest)
                    {
                        // A 400 covers both bad input and an oversized body, and since the error
                        // body is not read the message cannot say which applied.
                        throw new Exception("Error in parameters or maximum size exceeded");
                    }
                    else if (r.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new Exception("The operation is unauthorized");
                    }
                    else if (r.StatusCode == HttpStatusCode.Forbidden)
                    {
                        throw new Exception("Incorrect submitter");
                    }
                    else if (r.StatusCode == HttpStatusCode.UnprocessableEntity)
                    {
                        throw new Exception("Duplicate submission");
                    }
                    else
                    {
                        throw new Exception(string.Format("Unexpected status code '{0}'", r.StatusCode));
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// This endpoint retrieves the raw contents of the document in JSON format.
        /// </summary>
        /// <param name="authorization">The authorization header value, e.g. 'Bearer {Access_Token}'.</param>
        /// <param name="documentUid">ID of the document whose contents will be retrieved.</param>
        /// <returns>Document information.</returns>
        public static Document GetDocument(string authorization, string documentUid)
        {
            // The document ID is placed into the path as given, with no escaping by this method,
            // and the raw suffix asks for the document's raw contents.
            var request = (HttpWebRequest)WebRequest.Create(string.Format("{0}/api/v1.0/documents/{1}/raw", baseUrl, documentUid));
            request.Method = "GET";
            request.Headers["Authorization"] = authorization;
            request.Accept = "application/json";
            request.Headers["Accept-Language"] = "en";
            request.ContentType = "application/json";
            request.ContentLength = 0;
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // Only 200 yields a Document; other non-error codes reach the throw below.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (Stream stream = response.GetResponseStream())
                        using (StreamReader rdr = new StreamReader(stream))
                        using (JsonTextReader jr = new JsonTextReader(rdr))
                        {
                            dynamic document = JObject.Load(jr);
                            return new Document(document);
                        }
                    }

                    throw new Exception(string.Format("Unexpected status code '{0}'", response.StatusCode));
                }
            }
            catch (WebException ex)
            {
                using HttpWebResponse r = (HttpWebResponse)ex.Response;
                // Besides 400, 401, 403 and 404, this list also names 429 and the 500, 501 and 503
                // codes. Each still becomes a plain Exception, so a caller that wants to retry on
                // 429 or 503 has to match on the message text.
                if (r != null)
                {
                    if (r.StatusCode == HttpStatusCode.BadRequest)
                    {
                        throw new Exception("Error in parameters");
                    }
                    else if (r.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new Exception("The operation is unauthorized");
                    }
                    else if (r.StatusCode == HttpStatusCode.Forbidden)
                    {
                        throw new Exception("Incorrect submitter");
                    }
                    else if (r.StatusCode == HttpStatusCode.NotFound)
                    {
                        throw new Exception("The combination of TIN and ID is not found");
                    }
                    else if (r.StatusCode == HttpStatusCode.TooManyRequests)
                    {
                        throw new Exception("Too many requests");
                    }
                    else if (r.StatusCode == HttpStatusCode.InternalServerError)
                    {
                        throw new Exception("Internal server error");
                    }
                    else if (r.StatusCode == HttpStatusCode.NotImplemented)
                    {
                        throw new Exception("Not implemented");
                    }
                    else if (r.StatusCode == HttpStatusCode.ServiceUnavailable)
                    {
                        throw new Exception("Service unavailable");
                    }
                    else
                    {
                        throw new Exception(string.Format("Unexpected status code '{0}'", r.StatusCode));
                    }
                }
                // Rethrown unchanged when no HTTP response exists.
                throw;
            }
        }

        /// <summary>
        /// This endpoint retrieves the detailed information about a document.
        /// </summary>
        /// <param name="authorization">The authorization header value, e.g. 'Bearer {Access_Token}'.</param>
        /// <param name="documentUid">ID of the document whose detailed information will be retrieved.</param>
        /// <returns>The document details.</returns>
        public static DocumentDetails GetDocumentDetails(string authorization, string documentUid)
        {
            // Same request shape as GetDocument; only the details suffix and the result type
            // differ, and the error mapping below lists the same statuses.
            var request = (HttpWebRequest)WebRequest.Create(string.Format("{0}/api/v1.0/documents/{1}/details", baseUrl, documentUid));
            request.Method = "GET";
            request.Headers["Authorization"] = authorization;
            request.Accept = "application/json";
            request.Headers["Accept-Language"] = "en";
            request.ContentType = "application/json";
            request.ContentLength = 0;
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (Stream stream = response.GetResponseStream())
                        using (StreamReader rdr = new StreamReader(stream))
                        using (JsonTextReader jr = new JsonTextReader(rdr))
                        {
                            dynamic documentDetails = JObject.Load(jr);
                            // DocumentDetails receives the whole parsed reply.
                            return new DocumentDetails(documentDetails);
                        }
                    }

                    throw new Exception(string.Format("Unexpected status code '{0}'", response.StatusCode));
                }
            }
            catch (WebException ex)
            {
                using HttpWebResponse r = (HttpWebResponse)ex.Response;
                if (r != null)
                {
                    if (r.StatusCode == HttpStatusCode.BadRequest)
                    {
                        throw new Exception("Error in parameters");
                    }
                    else if (r.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new Exception("The operation is unauthorized");
                    }
                    else if (r.StatusCode == HttpStatusCode.Forbidden)
                    {
                        throw new Exception("Incorrect submitter");
                    }
                    else if (r.StatusCode == HttpStatusCode.NotFound)
                    {
                        throw new Exception("The combination of TIN and ID is not found");
                    }
                    else if (r.StatusCode == HttpStatusCode.TooManyRequests)
                    {
                        throw new Exception("Too many requests");
                    }
                    else if (r.StatusCode == HttpStatusCode.InternalServerError)
                    {
                        throw new Exception("Internal server error");
                    }
                    else if (r.StatusCode == HttpStatusCode.NotImplemented)
                    {
                        throw new Exception("Not implemented");
                    }
                    else if (r.StatusCode == HttpStatusCode.ServiceUnavailable)
                    {
                        throw new Exception("Service unavailable");
                    }
                    else
                    {
                        throw new Exception(string.Format("Unexpected status code '{0}'", r.StatusCode));
                    }
                }
                // Rethrown unchanged when no HTTP response exists.
                throw;
            }
        }

        /// <summary>
        /// This endpoint updates the status of a document from valid to cancelled within 72 hours from certification of
        /// the document by IRBM. After the 72 hours window, the document status cannot be updated further.
        /// </summary>
        /// <param name="authorization">The authorization header value, e.g. 'Bearer {Access_Token}'.</param>
        /// <param name="documentUid">Unique ID of the document whose status will be updated.</param>
        /// <param name="newStatus">New status of the document. Enum: cancelled.</param>
        /// <param name="reason">Reason for the cancellation.</param>
        /// <returns>The new document cancelling status.</returns>
        public static CancelStatus CancelDocument(string authorization, string documentUid, string newStatus, string reason)
        {
            // The document ID is formatted into the middle of the path unchanged, and the request
            // uses PUT with a JSON body.
            var request = (HttpWebRequest)WebRequest.Create(string.Format("{0}/api/v1.0/documents/state/{1}/state", baseUrl, documentUid));
            request.Method = "PUT";
            request.Headers["Authorization"] = authorization;
            request.Accept = "application/json";
            request.Headers["Accept-Language"] = "en";
            request.ContentType = "application/json";
            // The body holds just the status and the reason; newStatus is sent as given, and the
            // documented value is cancelled.
            var content = ApiUtility.PrepareJsonContent(new
            {
                Status = newStatus,
                Reason = reason
            });
            // ContentLength is the UTF-8 byte count, for the same reason as in SubmitDocument.
            var contentBytes = Encoding.UTF8.GetBytes(content);
            request.ContentLength = contentBytes.Length;
            // Writing happens outside the try, so failures while sending the body are not
            // translated by the catch below.
            using (var writer = new StreamWriter(request.GetRequestStream()))
            {
                writer.Write(content);
            }
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // Only 200 yields a CancelStatus built from the parsed reply.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (Stream stream = response.GetResponseStream())
                        using (StreamReader rdr = new StreamReader(stream))
                        using (JsonTextReader jr = new JsonTextReader(rdr))
                        {
                            dynamic cancelStatus = JObject.Load(jr);
                            return new CancelStatus(cancelStatus);
                        }
                    }

                    throw new Exception(string.Format("Unexpected status code '{0}'", response.StatusCode));
                }
            }
            catch (WebException ex)
            {
                using HttpWebResponse r = (HttpWebResponse)ex.Response;
                if (r != null)
                {
                    // Only this 400 branch in the class reads the error body and builds the
                    // message from the service's error object. If that body is not a JSON object,
                    // JObject.Load throws a JsonReaderException in place of the message below.
                    if (r.StatusCode == HttpStatusCode.BadRequest)
                    {
                        using (Stream stream = r.GetResponseStream())
                        using (StreamReader rdr = new StreamReader(stream))
                        using (JsonTextReader jr = new JsonTextReader(rdr))
                        {
                            dynamic errorInfo = JObject.Load(jr);
                            // errorInfo.error is looked up at run time, and the Error object
                            // supplies the top-level Message and the Details array used below.
                            Error error = new Error(errorInfo.error);
                            StringBuilder message = new StringBuilder();
                            // For a top-level message M with details D1 and D2 the text has four
                            // lines: "Error in operation. Top-level message: M", "Detailed
                            // errors:", "D1" and "D2", each ending in a line break.
                            message.AppendLine(string.Format("Error in operation. Top-level message: {0}", error.Message));
                            message.AppendLine("Detailed errors:");
                            // With an empty Details array only the two header lines are produced.
                            for (int idx = 0; idx < error.Details.Length; ++idx)
                            {
                                message.AppendLine(error.Details[idx].Message);
                            }
                            // This throw leaves the using blocks, which dispose the JSON reader,
                            // the stream reader and the error stream, and then r is disposed by
                            // its using declaration.
                            throw new Exception(message.ToString());
                        }
                    }
                    else if (r.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new Exception("The operation is unauthorized");
                    }
                    else if (r.StatusCode == HttpStatusCode.Forbidden)
                    {
                        throw new Exception("Incorrect submitter");
                    }
                    else if (r.StatusCode == HttpStatusCode.NotFound)
                    {
                        throw new Exception("The combination of TIN and ID is not found");
                    }
                    else if (r.StatusCode == HttpStatusCode.TooManyRequests)
                    {
                        throw new Exception("Too many requests");
                    }
                    else if (r.StatusCode == HttpStatusCode.InternalServerError)
                    {
                        throw new Exception("Internal server error");
                    }
                    else if (r.StatusCode == HttpStatusCode.NotImplemented)
                    {
                        throw new Exception("Not implemented");
                    }
                    else if (r.StatusCode == HttpStatusCode.ServiceUnavailable)
                    {
                        throw new Exception("Service unavailable");
                    }
                    else
                    {
                        throw new Exception(string.Format("Unexpected status code '{0}'", r.StatusCode));
                    }
                }
                // Rethrown unchanged when no HTTP response exists.
                throw;
            }
        }

        /// <summary>
        /// Additional endpoint for e-Invoice mobile developer to query all taxpayer information based on the scanned QR code.
        /// </summary>
        /// <param name="authorization">The authorization header value, e.g. 'Bearer {Access_Token}'.</param>
        /// <param name="qrCodeText">Base64 value from the QR that scanned by mobile phone camera.</param>
        /// <returns>The taxpayer information.</returns>
        public static TaxPayerInfo TaxpayerQRCode(string authorization, string qrCodeText)
        {
            // The scanned value arrives as base64 and is decoded to UTF-8 text first; input that
            // is not valid base64 makes Convert.FromBase64String throw a FormatException before
            // any request is made.
            string text = Encoding.UTF8.GetString(Convert.FromBase64String(qrCodeText));
            // The decoded text is placed into the URL path as given, with no escaping by this
            // method.
            var request = (HttpWebRequest)WebRequest.Create(string.Format("{0}/api/v1.0/taxpayers/qrcodeinfo/{1}", baseUrl, text));
            request.Method = "GET";
            request.Headers["Authorization"] = authorization;
            request.Accept = "application/json";
            request.Headers["Accept-Language"] = "en";
            request.ContentType = "application/json";
            request.ContentLength = 0;
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (Stream stream = response.GetResponseStream())
                        using (StreamReader rdr = new StreamReader(stream))
                        using (JsonTextReader jr = new JsonTextReader(rdr))
                        {
                            // The whole parsed reply is wrapped in TaxPayerInfo.
                            dynamic taxPayerInfo = JObject.Load(jr);
                            return new TaxPayerInfo(taxPayerInfo);
                        }
                    }

                    throw new Exception(string.Format("Unexpected status code '{0}'", response.StatusCode));
                }
            }
            catch (WebException ex)
            {
                using HttpWebResponse r = (HttpWebResponse)ex.Response;
                if (r != null)
                {
                    if (r.StatusCode == HttpStatusCode.BadRequest)
                    {
                        throw new Exception("Error in parameters");
                    }
                    else if (r.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new Exception("The operation is unauthorized");
                    }
                    else if (r.StatusCode == HttpStatusCode.Forbidden)
                    {
                        throw new Exception("Incorrect submitter");
                    }
                    else if (r.StatusCode == HttpStatusCode.NotFound)
                    {
                        // Here a 404 reports that the service has no record for the decoded QR
                        // text.
                        throw new Exception("QR Code Not Found");
                    }
                    else if (r.StatusCode == HttpStatusCode.TooManyRequests)
                    {
                        throw new Exception("Too many requests");
                    }
                    else if (r.StatusCode == HttpStatusCode.InternalServerError)
                    {
                        throw new Exception("Internal server error");
                    }
                    else if (r.StatusCode == HttpStatusCode.NotImplemented)
                    {
                        throw new Exception("Not implemented");
                    }
                    else if (r.StatusCode == HttpStatusCode.ServiceUnavailable)
                    {
                        throw new Exception("Service unavailable");
                    }
                    else
                    {
                        throw new Exception(string.Format("Unexpected status code '{0}'", r.StatusCode));
                    }
                }
                // Rethrown unchanged when no HTTP response exists, for example after a timeout.
                throw;
            }
        }
    }
}
