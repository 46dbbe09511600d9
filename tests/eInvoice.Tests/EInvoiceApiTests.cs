/*
 * Runs each EInvoiceApi call against one local MyInvoisServer that the StandIn fixture starts, and
 * whose address it publishes in EINVOICE_BASE_URL, before the first test. Because xUnit builds the
 * fixture once for the class, every submitted document stays on the same server for later tests.
 * Each test therefore builds an invoice with a fresh ID, so that one submission is never refused
 * as a duplicate of another. Failures are expected as a plain Exception carrying the server's
 * message.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using Xunit;

namespace eInvoice.Tests
{
    public class EInvoiceApiTests : IClassFixture<StandIn>
    {
        /// <summary>
        /// Every authorized call sends this header; the unauthorized test sends the scheme with an
        /// empty token instead.
        /// </summary>
        private const string Authorization = "Bearer test-token";
        /// <summary>
        /// Placed as the supplier's TIN in each invoice, and expected back as the issuer and as the
        /// TIN found for the issuer's registration number.
        /// </summary>
        private const string Issuer = "C20880050010";
        private const string Receiver = "C30550020020";

        // A short invoice in MyInvois' UBL JSON, with a new ID each time.
        private static MemoryStream Invoice(string receiverTin = Receiver)
        {
            // The "N" format gives 32 hex digits with no hyphens, and the first 8 are kept, so an
            // ID looks like "INV-3f9a0c12".
            var id = "INV-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // With $$ the single braces stay literal JSON, and only the doubled braces interpolate
            // the ID and the TINs.
            return new MemoryStream(Encoding.UTF8.GetBytes($$"""
                {"Invoice": [{
                  "ID": [{"_": "{{id}}"}], "IssueDate": [{"_": "2026-12-10"}], "IssueTime": [{"_": "08:30:00Z"}],
                  "InvoiceTypeCode": [{"_": "01", "listVersionID": "1.0"}],
                  "AccountingSupplierParty": [{"Party": [{"PartyIdentification": [{"ID": [{"_": "{{Issuer}}", "schemeID": "TIN"}]}],
                    "PartyLegalEntity": [{"RegistrationName": [{"_": "Kedai Runcit Bintang Sdn. Bhd."}]}]}]}],
                  "AccountingCustomerParty": [{"Party": [{"PartyIdentification": [{"ID": [{"_": "{{receiverTin}}", "schemeID": "TIN"}]}],
                    "PartyLegalEntity": [{"RegistrationName": [{"_": "Syarikat Perabot Maju Sdn. Bhd."}]}]}]}],
                  "LegalMonetaryTotal": [{"LineExtensionAmount": [{"_": 100.00}], "TaxExclusiveAmount": [{"_": 100.00}],
                    "PayableAmount": [{"_": 106.00}]}]
                }]}
                """));
        }

        private static string SubmitValid(string codeNumber = null)
        {
            // Indexing the first accepted document fails if the server accepted nothing, so only
            // invoices the server accepts may go through this helper.
            return EInvoiceApi.SubmitDocument(Authorization, "JSON", Invoice(), codeNumber).AcceptedDocuments[0].Uuid;
        }

        [Fact]
        public void SearchTaxpayerTin_FindsTheTinOfAnId()
        {
            Assert.Equal(Issuer, EInvoiceApi.SearchTaxpayerTin(Authorization, "BRN", "201901000005").TIN);
        }

        [Fact]
        public void SearchTaxpayerTin_FailsForAnUnknownIdOrIdType()
        {
            // Assert.Throws checks for exactly Exception and not a subclass; an unknown ID and an
            // unknown ID type must give different messages.
            Assert.Equal("No TIN is found", Assert.Throws<Exception>(() => EInvoiceApi.SearchTaxpayerTin(Authorization, "BRN", "000000000000")).Message);
            Assert.Equal("Error in parameters", Assert.Throws<Exception>(() => EInvoiceApi.SearchTaxpayerTin(Authorization, "SSM", "201901000005")).Message);

            // a failed call gives its connection back
            var port = new Uri(Environment.GetEnvironmentVariable("EINVOICE_BASE_URL")).Port;
            // Counts established connections whose remote port is the server's port, so only the
            // client side of each connection is counted, never the server's own end.
            Func<int> open = () => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Count(c => c.RemoteEndPoint.Port == port && c.State == TcpState.Established);
            var before = open();
            for (var i = 0; i < 10; i++)
            {
                Assert.Throws<Exception>(() => EInvoiceApi.SearchTaxpayerTin(Authorization, "BRN", "000000000000"));
            }
            // After 10 failed calls, at most one extra connection may remain, for example one kept
            // alive for reuse; a connection left open by each failure would add 10.
            Assert.True(open() <= before + 1);
        }

        [Fact]
        public void Calls_WithoutAToken_AreUnauthorized()
        {
            Assert.Equal("The operation is unauthorized", Assert.Throws<Exception>(() => EInvoiceApi.SearchTaxpayerTin("Bearer ", "BRN", "201901000005")).Message);
        }

        [Fact]
        public void ValidateTaxpayerTin_AcceptsOnlyTheTinOfTheId()
        {
            // This call returns nothing, so passing means that it did not throw.
            EInvoiceApi.ValidateTaxpayerTin(Authorization, Receiver, "BRN", "201501000010");
            // The issuer's TIN paired with the receiver's ID must fail, which shows that the pair
            // is checked and not just each value on its own.
            var error = Assert.Throws<Exception>(() => EInvoiceApi.ValidateTaxpayerTin(Authorization, Issuer, "BRN", "201501000010"));
            Assert.Equal("The combination of TIN and ID is not found", error.Message);
        }

        [Fact]
        public void SubmitDocument_AcceptsAnInvoice()
        {
            var submission = EInvoiceApi.SubmitDocument(Authorization, "JSON", Invoice(), "CN-1");
            Assert.NotNull(submission.SubmissionUid);
            Assert.Empty(submission.RejectedDocuments);
            Assert.Equal("CN-1", Assert.Single(submission.AcceptedDocuments).InvoiceCodeNumber);
        }

        [Fact]
        public void SubmitDocument_RejectsADocumentThatIsNotAnInvoice()
        {
            // The call succeeds, but the document is listed as rejected with an error code, and
            // the given code number is kept on the rejected entry.
            var submission = EInvoiceApi.SubmitDocument(Authorization, "JSON", new MemoryStream(Encoding.UTF8.GetBytes("{\"Invoice\": []}")), "CN-2");
            Assert.Empty(submission.AcceptedDocuments);
            var rejected = Assert.Single(submission.RejectedDocuments);
            Assert.Equal("CN-2", rejected.InvoiceCodeNumber);
            Assert.Equal("InvalidStructure", rejected.Error.Code);
        }

        [Fact]
        public void SubmitDocument_RefusesADuplicateSubmission()
        {
            var invoice = Invoice();
            EInvoiceApi.SubmitDocument(Authorization, "JSON", invoice, null);
            // The first call may leave the stream at its end, so rewinding makes the second call
            // send the same bytes again.
            invoice.Position = 0;
            Assert.Equal("Duplicate submission", Assert.Throws<Exception>(() => EInvoiceApi.SubmitDocument(Authorization, "JSON", invoice, null)).Message);
        }

        [Fact]
        public void GetDocument_ReturnsTheSubmittedInvoice()
        {
            var invoice = Invoice();
            var document = EInvoiceApi.GetDocument(Authorization, EInvoiceApi.SubmitDocument(Authorization, "JSON", invoice, null).AcceptedDocuments[0].Uuid);
            // ToArray returns the whole buffer regardless of Position, so the exact bytes sent are
            // compared with the stored content.
            Assert.Equal(Encoding.UTF8.GetString(invoice.ToArray()), document.DocumentContent);
            Assert.StartsWith("INV-", document.InternalId);
            Assert.Equal(Issuer, document.IssuerTin);
            Assert.Equal(Receiver, document.ReceiverId);
            // Converting to UTC makes the check hold whatever kind of DateTime the library returns
            // for the invoice's IssueDate and IssueTime.
            Assert.Equal(new DateTime(2026, 12, 10, 8, 30, 0, DateTimeKind.Utc), document.DateTimeIssued.ToUniversalTime());
            // This is the invoice's PayableAmount, not its TaxExclusiveAmount of 100.00.
            Assert.Equal(106.00m, document.TotalPayableAmount);
            Assert.NotNull(document.LongID);
        }

        [Fact]
        public void GetDocumentDetails_ReturnsTheValidationResults()
        {
            var details = EInvoiceApi.GetDocumentDetails(Authorization, SubmitValid());
            Assert.Equal("Valid", details.Status);
            Assert.NotNull(details.LongID);
            Assert.Equal("Valid", details.ValidationResults.Status);
            Assert.All(details.ValidationResults.ValidationSteps, step => Assert.Null(step.Error));
            Assert.Equal(2, details.ValidationResults.ValidationSteps.Length);
        }

        [Fact]
        public void GetDocumentDetails_ReportsTheFailingStepOfAnInvalidDocument()
        {
            // This receiver TIN is not among the server's known taxpayers, so the submission is
            // accepted and the document is marked invalid afterwards.
            var uuid = EInvoiceApi.SubmitDocument(Authorization, "JSON", Invoice("C99999999990"), null).AcceptedDocuments[0].Uuid;
            var details = EInvoiceApi.GetDocumentDetails(Authorization, uuid);
            Assert.Equal("Invalid", details.Status);
            Assert.Null(details.DateTimeValidated);
            // Index 1 is the second step, the receiver TIN check, whose error message should name
            // the TIN that failed.
            var step = details.ValidationResults.ValidationSteps[1];
            Assert.Equal("Step02-Receiver TIN Validator", step.Name);
            Assert.Equal("Invalid", step.Status);
            Assert.Contains("C99999999990", step.Error.Message);
            // An invalid document cannot be fetched, even though its details can.
            Assert.Throws<Exception>(() => EInvoiceApi.GetDocument(Authorization, uuid));
        }

        [Fact]
        public void CancelDocument_CancelsAValidDocument()
        {
            var uuid = SubmitValid();
            Assert.Equal("Cancelled", EInvoiceApi.CancelDocument(Authorization, uuid, "cancelled", "Wrong buyer").Status);
            Assert.Equal("Wrong buyer", EInvoiceApi.GetDocumentDetails(Authorization, uuid).DocumentStatusReason);
        }

        [Fact]
        public void CancelDocument_RefusesADocumentAlreadyCancelled()
        {
            var uuid = SubmitValid();
            EInvoiceApi.CancelDocument(Authorization, uuid, "cancelled", "Wrong buyer");
            var error = Assert.Throws<Exception>(() => EInvoiceApi.CancelDocument(Authorization, uuid, "cancelled", "Again"));
            // The message joins the server's top-level message with the reason from the detail, so
            // the test checks its start and one inner part.
            Assert.StartsWith("Error in operation. Top-level message: The document can't be cancelled", error.Message);
            Assert.Contains("The document is Cancelled and can't be cancelled", error.Message);
        }

        [Fact]
        public void TaxpayerQRCode_ReadsTheTaxpayer()
        {
            // The QR code text is sent base64-encoded, and the server maps it to a taxpayer.
            var info = EInvoiceApi.TaxpayerQRCode(Authorization, Convert.ToBase64String(Encoding.UTF8.GetBytes("6a1f9e2c-4b7d-4e8a-9c3f-2d5b8e7a1c40")));
            Assert.Equal(Issuer, info.Tin);
            Assert.Equal("Kedai Runcit Bintang Sdn. Bhd.", info.Name);
        }

        [Fact]
        public void TaxpayerQRCode_FailsForAnUnknownCode()
        {
            var error = Assert.Throws<Exception>(() => EInvoiceApi.TaxpayerQRCode(Authorization, Convert.ToBase64String(Encoding.UTF8.GetBytes("unknown-code"))));
            Assert.Equal("QR Code Not Found", error.Message);
        }
    }
}
