// Stand-in for the host's plug-in API: attributes, data types and exceptions that the plug-in uses.
using System;
using System.Xml.Linq;

namespace Resto.Front.Api.V5.Attributes
{
    /// <summary>Names the licence module of a plug-in. It only carries the id.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.V5.Data.Cheques
{
    public class ReceiptSlip
    {
        public XElement Doc { get; set; }
    }
}

namespace Resto.Front.Api.V5.Data.Orders
{
    public interface IOrder
    {
    }

    public interface IPaymentItem
    {
    }
}

namespace Resto.Front.Api.V5.Data.Organization
{
    public interface IPointOfSale
    {
    }
}

namespace Resto.Front.Api.V5.Data.Security
{
    public interface IUser
    {
    }

    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.V5.Data.Payments
{
    /// <summary>What a payment keeps for its later return, and how it shows in reports.</summary>
    public interface IPaymentDataContext
    {
        void SetRollbackData(object data);
        object GetRollbackData();
        void SetInfoForReports(string name, string description);
    }
}

namespace Resto.Front.Api.V5.Extensions
{
    using Resto.Front.Api.V5.Data.Payments;

    public static class PaymentDataContextExtensions
    {
        public static T GetRollbackData<T>(this IPaymentDataContext context) where T : class
        {
            return context.GetRollbackData() as T;
        }
    }
}

namespace Resto.Front.Api.V5.Exceptions
{
    /// <summary>Thrown by a payment system to fail a payment action with a message for the cashier.</summary>
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message)
        {
        }
    }
}
