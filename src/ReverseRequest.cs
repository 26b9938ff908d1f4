/*
 * Request to reverse an amount of an invoice by reference.
 */
namespace Resto.Front.Api.MivaNia
{
    public class ReverseRequest : BaseRequest
    {
        public long invoice { get; set; }
        public long Reference { get; set; }
        public int Amount { get; set; }
    }
}
