/*
 * Currency holds one rate per company, division and year-month as stored locally.
 * CurrencyOnlineDto carries similar fields under the online API's lower-case names.
 */
using System;

namespace NorreRio.Models
{
    public class Currency
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public int ID { get; set; }
        public int YEARZ { get; set; }
        public int MONTHZ { get; set; }
        public string SYMBOL { get; set; }
        public string CURRENCY { get; set; }
        /// <summary>
        /// RATE is decimal, so rates keep their exact decimal digits.
        /// </summary>
        public decimal RATE { get; set; }
        public DateTime? CURRENCY_LAST_MODIFIED { get; set; }

        public DateTime? ONLINE_CURRENCY_MODIFIED { get; set; }
    }

    // This DTO should remain unchanged so that its JSON property names match the online API.
    public class CurrencyOnlineDto
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public int code { get; set; }
        public int yearz { get; set; }
        public int monthz { get; set; }
        public string symbol { get; set; }
        public string currency { get; set; }
        public decimal rate { get; set; }
        public DateTime? last_modified { get; set; }
    }
}
