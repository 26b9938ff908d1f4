/*
 * Per-order record kept by Storage, with the order id, payment status and processed flag.
 */
using System;

namespace Resto.Front.Api.MivaNia
{
    public class FennovexData
    {
        public Guid orderId { get; set; }
        public OrderStatusEnum status { get; set; }
        public bool processed { get; set; }
    }
    public enum OrderStatusEnum
    {
        New = 0,
        Paid = 1,
    }
}
