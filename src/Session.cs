/*
 * Request and response for a session report; Report prints the totals, then the Groups rows
 * gathered by their System value.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.MivaNia
{
    public class SessionRequest : BaseRequest
    {
        public string Printer { get; set; } = "plain 42";

    }

    public class SessionResponse : BaseResponse
    {
        public int Session { get; set; }
        public int Invoices { get; set; }
        public int Amount { get; set; }
        public List<Item> Groups { get; set; }
        public string Receipt { get; set; }
    }
}
