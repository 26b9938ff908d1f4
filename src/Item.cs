/*
 * One group row of a session report, printed under its System heading with its count and amount.
 */
using System;

namespace Resto.Front.Api.MivaNia
{
    public class Item
    {
        public string Type { get; set; }
        public string System { get; set; }
        public string Description { get; set; }
        public int Invoices { get; set; }
        public int Amount { get; set; }
    }

}
