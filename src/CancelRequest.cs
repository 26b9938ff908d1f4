/*
 * Request to cancel an invoice, identified by its number.
 */
namespace Resto.Front.Api.MivaNia
{
    public class CancelRequest : BaseRequest
    {
        public long Invoice { get; set; }
    }

}
