/*
 * Turns one JSON object into a read-only record of a document's identifiers, parties, status,
 * timestamps, content and totals. The internal constructor copies each JSON field into a property
 * whose private setter is used only there, so a built instance does not change afterwards.
 */
namespace eInvoice
{
    using Newtonsoft.Json.Linq;
    using System;

    public class Document
    {
        internal Document(JObject result)
        {
            // Reading through dynamic lets each field convert to its property's type at runtime
            // via the JToken conversions, so a value that cannot convert throws here, not at
            // compile time.
            dynamic data = result;
            this.Uuid = data.uuid;
            this.SubmissionUid = data.submissionUid;
            this.LongID = data.longID;
            this.InternalId = data.internalId;
            this.TypeName = data.typeName;
            this.TypeVersionName = data.typeVersionName;
            this.IssuerTin = data.issuerTin;
            this.IssuerName = data.issuerName;
            this.ReceiverId = data.receiverId;
            this.ReceiverName = data.receiverName;
            // DateTimeReceived, DateTimeIssued and the four totals are non-nullable, so a missing
            // or null field fails the conversion, while the DateTime? properties accept it as
            // null.
            this.DateTimeReceived = data.dateTimeReceived;
            this.DateTimeValidated = data.dateTimeValidated;
            this.Status = data.status;
            this.DocumentStatusReason = data.documentStatusReason;
            this.CancelDateTime = data.cancelDateTime;
            this.RejectRequestDateTime = data.rejectRequestDateTime;
            // The JSON key is "document", not "documentContent", so this property's name does not
            // match its source field.
            this.DocumentContent = data.document;
            this.CreatedByUserId = data.createdByUserId;
            this.DateTimeIssued = data.dateTimeIssued;
            // Each total converts to decimal, so amounts keep their decimal digits without binary
            // floating-point rounding.
            this.TotalExcludingTax = data.totalExcludingTax;
            this.TotalDiscount = data.totalDiscount;
            this.TotalNetAmount = data.totalNetAmount;
            this.TotalPayableAmount = data.totalPayableAmount;
        }

        public string Uuid { get; private set; }

        public string SubmissionUid { get; private set; }

        public string LongID { get; private set; }

        public string InternalId { get; private set; }

        public string TypeName { get; private set; }

        public string TypeVersionName { get; private set; }

        public string IssuerTin { get; private set; }

        public string IssuerName { get; private set; }

        public string ReceiverId { get; private set; }

        public string ReceiverName { get; private set; }

        public DateTime DateTimeReceived { get; private set; }

        public DateTime? DateTimeValidated { get; private set; }

        public string Status { get; private set; }

        public string DocumentStatusReason { get; private set; }

        public DateTime? CancelDateTime { get; private set; }

        public DateTime? RejectRequestDateTime { get; private set; }

        public string DocumentContent { get; private set; }

        public string CreatedByUserId { get; private set; }

        public DateTime DateTimeIssued { get; private set; }

        public decimal TotalExcludingTax { get; private set; }

        public decimal TotalDiscount { get; private set; }

        public decimal TotalNetAmount { get; private set; }

        public decimal TotalPayableAmount { get; private set; }
    }
}
