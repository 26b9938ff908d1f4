/*
 * Request and response shapes for fetching an invoice QR and for online payments, plus the
 * PaymentKind list; requests inherit the session number from BaseRequest and responses the error
 * fields from BaseResponse.
 */
using System;

namespace Resto.Front.Api.MivaNia
{
    public class GetInvoiceRequest : BaseRequest
    {
        public long Invoice { get; set; }

        public string Transaction { get; set; }

        public string Printer { get; set; } 
    }

    public class InvoiceResponse : BaseResponse
    {
        public string QR { get; set; }
    }

    public class OnlinePaymentRequest : BaseRequest
    {

        public long Invoice { get; set; }

        public int Amount { get; set; }

        public int TTL { get; set; }

    }

    /// <summary>
    /// Carries the invoice's state flags and its refunded and reversed counts next to the amount;
    /// dates stay strings.
    /// </summary>
    public class PaymentResponse : BaseResponse
    {
        public long Invoice { get; set; }

        public int Session { get; set; }

        public int Amount { get; set; }

        public int Currency { get; set; }

        public string Date { get; set; }

        public string Expired { get; set; }

        public string Type { get; set; }

        public string System { get; set; }

        public bool CNP { get; set; }

        public string QR { get; set; }

        public string Description { get; set; }

        public bool Paid { get; set; }

        public bool Cancelable { get; set; }

        public string Receipt { get; set; }

        public bool Refundable { get; set; }

        public int Refunded { get; set; }

        public bool Reversible { get; set; }

        public int Reversed { get; set; }
    }

    /// <summary>
    /// Declared without values, so Online is 0 and the value of any PaymentKind field left unset.
    /// </summary>
    public enum PaymentKind
    {
        Online,
        Offline,
        WeChat,
        Alipay,
        Fennovex,

    }

}
