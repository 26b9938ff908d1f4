/*
 * Request for an offline payment of an invoice with a token.
 */
namespace Resto.Front.Api.MivaNia
{
    public class OfflinePaymentRequest : BaseRequest
    {

        public long Invoice { get; set; }

        public int Amount { get; set; }

        public string Token { get; set; }
    }

}
