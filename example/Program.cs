/*
 * Takes a document through the eInvoice API in order: it finds a taxpayer's TIN by ID, checks that
 * TIN against the same ID, submits the invoice file, and lists the rejected and accepted
 * documents. For each accepted document it prints the details, and if the document is valid it
 * fetches it and cancels it. Finally it reads a taxpayer from a QR code.
 */
using eInvoice;
using System;
using System.IO;

namespace Example
{
    // Runs each call of EInvoiceApi once and prints what it returns.
    // Usage: dotnet run --project example -- <access token> <invoice file> <idType> <idValue> <QR code base64>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Any argument count other than five prints the usage and exits with 1.
            if (args.Length != 5)
            {
                Console.WriteLine("Usage: dotnet run --project example -- <access token> <invoice file> <idType> <idValue> <QR code base64>");
                return 1;
            }
            // Only the raw token is given on the command line, and the "Bearer " scheme is added
            // here.
            string authorization = "Bearer " + args[0], invoiceFile = args[1], idType = args[2], idValue = args[3];
            try
            {
                var tin = EInvoiceApi.SearchTaxpayerTin(authorization, idType, idValue).TIN;
                Console.WriteLine("TIN of {0} {1}: {2}", idType, idValue, tin);

                // The TIN from the search is checked back against the same ID type and value.
                EInvoiceApi.ValidateTaxpayerTin(authorization, tin, idType, idValue);
                Console.WriteLine("TIN {0} is valid for {1} {2}", tin, idType, idValue);

                Submission submission;
                using (var stream = File.OpenRead(invoiceFile))
                {
                    // The name passed is the file name without its extension, e.g. "inv-001" for
                    // "inv-001.json". The stream is closed once the call returns.
                    submission = EInvoiceApi.SubmitDocument(authorization, "JSON", stream, Path.GetFileNameWithoutExtension(invoiceFile));
                }
                Console.WriteLine("Submission {0}", submission.SubmissionUid);
                foreach (var rejected in submission.RejectedDocuments)
                {
                    Console.WriteLine("  rejected {0}: {1}", rejected.InvoiceCodeNumber, rejected.Error.Message);
                }
                foreach (var accepted in submission.AcceptedDocuments)
                {
                    Console.WriteLine("  accepted {0} as {1}", accepted.InvoiceCodeNumber, accepted.Uuid);
                    var details = EInvoiceApi.GetDocumentDetails(authorization, accepted.Uuid);
                    Console.WriteLine("  status: {0}", details.Status);
                    foreach (var step in details.ValidationResults.ValidationSteps)
                    {
                        // A step without an error prints nothing after its status, because
                        // Error?.Message is null.
                        Console.WriteLine("    {0}: {1} {2}", step.Name, step.Status, step.Error?.Message);
                    }
                    // Only documents whose status is exactly "Valid" are fetched and cancelled, so
                    // each run cancels every valid document it submitted.
                    if (details.Status != "Valid")
                    {
                        continue;
                    }
                    var document = EInvoiceApi.GetDocument(authorization, accepted.Uuid);
                    Console.WriteLine("  invoice {0} from {1} to {2}, payable {3}", document.InternalId, document.IssuerName, document.ReceiverName, document.TotalPayableAmount);
                    var cancel = EInvoiceApi.CancelDocument(authorization, accepted.Uuid, "cancelled", "Issued by mistake");
                    Console.WriteLine("  cancelled: {0}", cancel.Status);
                }

                var taxpayer = EInvoiceApi.TaxpayerQRCode(authorization, args[4]);
                Console.WriteLine("QR code: {0} (TIN {1})", taxpayer.Name, taxpayer.Tin);
                return 0;
            }
            catch (Exception e)
            {
                // An exception from any call ends the run with its message and exit code 1, and
                // the steps after it are skipped.
                Console.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
