/*
 * Builds a read-only taxpayer record from a JSON object. The internal constructor reads each field
 * by its exact camelCase key through a dynamic view of the JObject and copies it into a string
 * property that has a private setter.
 */
using Newtonsoft.Json.Linq;

namespace eInvoice
{
    public class TaxPayerInfo
    {
        /// <summary>
        /// Only code in this assembly can create an instance. Fields are read once here, so later
        /// changes to the passed JObject do not alter the properties.
        /// </summary>
        internal TaxPayerInfo(JObject result) 
        {
            dynamic json = result;
            Name = json.name;
            Tin = json.tin;
            SST = json.sst;
            TTX = json.ttx;

            Email = json.email;
            ContactNumber = json.contactNumber;

            AddressLine0 = json.addressLine0;
            AddressLine1 = json.addressLine1;
            AddressLine2 = json.addressLine2;

            PostalZone = json.postalZone;
            City = json.city;
            MSIC = json.msic;
            State = json.state;
            Country = json.country;

            IDType = json.idType;
            IDNumber = json.idNumber;
        }

        /// <summary>
        /// Private setters mean these values are fixed once the constructor returns.
        /// </summary>
        public string IDNumber { get; private set; }
        public string IDType { get; private set; }
        public string TTX { get; private set; }
        public string Country { get; private set; }
        public string State { get; private set; }
        public string MSIC { get; private set; }
        public string City { get; private set; }
        public string PostalZone { get; private set; }
        public string AddressLine0 { get; private set; }
        public string AddressLine1 { get; private set; }
        public string AddressLine2 { get; private set; }
        public string ContactNumber { get; private set; }
        public string Email { get; private set; }
        public string Name { get; private set; }
        public string Tin { get; private set; }
        public string SST { get; private set; }
    }
}
