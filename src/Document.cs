namespace eInvoice
{
    using Newtonsoft.Json.Linq;
    using System;

    public class Document
    {
        internal Document(JObject result)
        {
            dynamic data = result;
            this.Uuid = (string)data.uuid;
            this.SubmissionUid = (string)data.submissionUid;
            this.LongID = (string)data.longID;
            this.InternalId = (string)data.internalId;
            this.TypeName = (string)data.typeName;
            this.TypeVersionName = (string)data.typeVersionName;
            this.IssuerTin = (string)data.issuerTin;
            this.IssuerName = (string)data.issuerName;
            this.ReceiverId = (string)data.receiverId;
            this.ReceiverName = (string)data.receiverName;
            this.DateTimeReceived = (DateTime)data.dateTimeReceived;
            this.DateTimeValidated = (DateTime?)data.dateTimeValidated;
            this.Status = (string)data.status;
            this.DocumentStatusReason = (string)data.documentStatusReason;
            this.CancelDateTime = (DateTime?)data.cancelDateTime;
            this.RejectRequestDateTime = (DateTime?)data.rejectRequestDateTime;
            this.DocumentContent = (string)data.document;
            this.CreatedByUserId = (string)data.createdByUserId;
            this.DateTimeIssued = (DateTime)data.dateTimeIssued;
            this.TotalExcludingTax = (decimal)data.totalExcludingTax;
            this.TotalDiscount = (decimal)data.totalDiscount;
            this.TotalNetAmount = (decimal)data.totalNetAmount;
            this.TotalPayableAmount = (decimal)data.totalPayableAmount;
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
