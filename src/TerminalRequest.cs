/*
 * Request for activating a terminal and the response that the plug-in keeps as its loaded terminal
 * settings, nesting currency, allowed operations, amount limits and business description.
 */
namespace Resto.Front.Api.MivaNia
{
    public class TerminalActivateRequest : BaseRequest
    {
        public string Secret { get; set; }
        public string Key { get; set; }
        public string Serial { get; set; }
    }

    public class Currency
    {
        public int Code { get; set; }
        public string Brief { get; set; }
        public int Fractional { get; set; }
    }

    public class Allowed
    {
        public bool Online { get; set; }
        public bool Offline { get; set; }
        public bool Refund { get; set; }
        public bool Reversal { get; set; }
    }

    public class Limits
    {
        /// <summary>
        /// Nullable, so an unset limit stays null instead of reading as 0.
        /// </summary>
        public int? Minimum { get; set; }
        public int? Maximum { get; set; }
    }

    public class Description
    {
        public string Business { get; set; }
        public string Shop { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
    }

    public class TerminalResponse :BaseResponse
    {
        public Currency Currency { get; set; }
        public int Session { get; set; }

        public long Invoice { get; set; }
        public string Serial { get; set; }
        public string QR { get; set; }
        /// <summary>
        /// Read at plug-in start-up: true adds the print-QR button, and QR holds the content that
        /// button prints.
        /// </summary>
        public bool Static { get; set; }
        public Allowed Allowed { get; set; }
        public Limits Limits { get; set; }
        public Description Description { get; set; }
    }

}
