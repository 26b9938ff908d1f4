using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using System;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace Resto.Front.Api.MivaNia.Tests
{
    /// <summary>The plug-in's operations as they reach the payment service through the Fennovex class.</summary>
    public class FennovexTests : IClassFixture<Host>
    {
        /// <summary>
        /// Ids start from the current ticks, so a run does not reuse the ids of an earlier run. All
        /// tests share the counter, because the service refuses a repeated invoice id.
        /// </summary>
        static long lastInvoice = DateTime.Now.Ticks;
        readonly Host host;

        public FennovexTests(Host host)
        {
            this.host = host;
        }

        static long NewInvoice() => ++lastInvoice;

        /// <summary>
        /// A GET of the QR address is the customer paying the invoice.
        /// </summary>
        static void PayByQr(PaymentResponse invoice) => new WebClient().DownloadString(invoice.QR);

        [Fact]
        public void RegeneratedKeysSignWhatTheirPublicKeyVerifies()
        {
            // Fresh keys go to a new folder, so the fixture's keys stay where they were. The
            // folder is restored in finally for the later tests.
            var folder = host.Folder;
            host.Folder = Host.NewFolder();
            try
            {
                MivaNia.GenerateAndSaveKeys(null, null, null);

                Assert.True(File.Exists(Path.Combine(host.Folder, "private.key")));
                var publicKey = (AsymmetricKeyParameter)new PemReader(new StringReader(File.ReadAllText(Path.Combine(host.Folder, "public.key")))).ReadObject();
                const string message = "{\"Request\":\"pos/service/settings\"}";
                Assert.True(FennovexService.Service.Verify(publicKey, message, Fennovex.SignData(message)));
            }
            finally
            {
                host.Folder = folder;
            }
        }

        [Fact]
        public void ActivationNeedsTheRightCodeAndThenSettingsAreLoaded()
        {
            var refused = Fennovex.Activate(host.Terminal.Subject, "0000", host.Terminal.Serial);
            Assert.NotEqual(0, refused.Errno);
            Assert.False(string.IsNullOrEmpty(refused.Error));

            var activated = Fennovex.Activate(host.Terminal.Subject, host.Terminal.Secret, host.Terminal.Serial);
            Assert.Equal(0, activated.Errno);
            Assert.Equal(host.Terminal.QR, activated.QR);

            // Clearing the settings first shows that UpdateSettings loaded them.
            Fennovex.TerminalSettings = null;
            Fennovex.UpdateSettings();
            Assert.True(Fennovex.TerminalSettings.Static);
            Assert.Equal(host.Terminal.Limits.Maximum, Fennovex.TerminalSettings.Limits.Maximum);
        }

        [Fact]
        public void TokenPaymentIsPaidOnceItsQrIsOpened()
        {
            var invoice = Fennovex.PaymentWeChat(NewInvoice(), 12.34m);
            Assert.Equal(0, invoice.Errno);
            // Sums travel in minor units: 12.34 becomes 1234.
            Assert.Equal(1234, invoice.Amount);
            Assert.False(Fennovex.GetInvoice(invoice.Invoice).Paid);

            PayByQr(invoice);

            var paid = Fennovex.GetInvoice(invoice.Invoice);
            Assert.True(paid.Paid);
            Assert.Equal("WeChat", paid.System);
        }

        [Fact]
        public void UnpaidInvoiceCancelsAndAnOfflinePaymentNeedsTheCustomersCode()
        {
            var invoice = Fennovex.PaymentFennovex(NewInvoice(), 5m);
            Assert.Equal(0, Fennovex.CancelPayment(invoice.Invoice).Errno);
            // Once cancelled, the invoice can no longer be fetched.
            Assert.NotEqual(0, Fennovex.GetInvoice(invoice.Invoice).Errno);

            Assert.NotEqual(0, Fennovex.PaymentOffline(NewInvoice(), 5m, "", default).Errno);
            Assert.True(Fennovex.PaymentOffline(NewInvoice(), 5m, "134567890123456789", default).Paid);
        }

        [Fact]
        public void PaidInvoiceIsReversedOrRefundedWithinItsAmount()
        {
            var first = Fennovex.PaymentAlipay(NewInvoice(), 10m);
            PayByQr(first);
            Assert.True(Fennovex.GetInvoice(first.Invoice).Reversible);
            Assert.Equal(0, Fennovex.ReversePayment(NewInvoice(), first.Invoice, 10m).Errno);

            var second = Fennovex.PaymentAlipay(NewInvoice(), 10m);
            PayByQr(second);
            // 10.01 is 1001 against the 1000 paid, so it is refused. The 4 that follows is 400.
            Assert.NotEqual(0, Fennovex.RefundPayment(NewInvoice(), second.Invoice, 10.01m).Errno);
            Assert.Equal(400, Fennovex.RefundPayment(NewInvoice(), second.Invoice, 4m).Refunded);
        }

        [Fact]
        public void SessionReportSumsPaidInvoicesPerSystem()
        {
            int AmountOf(SessionResponse report, string system) => report.Groups.Where(g => g.System == system).Sum(g => g.Amount);
            // Other tests also leave paid invoices in session 0, so only the differences are
            // checked.
            var before = Fennovex.Report(0);

            PayByQr(Fennovex.PaymentWeChat(NewInvoice(), 3m));
            PayByQr(Fennovex.PaymentWeChat(NewInvoice(), 4.5m));
            PayByQr(Fennovex.PaymentFennovex(NewInvoice(), 2m));
            // Left unpaid, so it must not count: 300 + 450 + 200 = 950, of which 750 is WeChat.
            Fennovex.PaymentFennovex(NewInvoice(), 100m);

            var after = Fennovex.Report(0);
            Assert.Equal(before.Invoices + 3, after.Invoices);
            Assert.Equal(before.Amount + 950, after.Amount);
            Assert.Equal(AmountOf(before, "WeChat") + 750, AmountOf(after, "WeChat"));
            Assert.Equal(AmountOf(before, "Fennovex") + 200, AmountOf(after, "Fennovex"));
        }

        [Fact]
        public void OrderStoreStartsEmptyFromAnEmptyDataFile()
        {
            var path = Path.Combine(host.Folder, "data.json");
            File.WriteAllText(path, "");
            var order = Guid.NewGuid();

            Storage.AddData(new FennovexData { orderId = order });
            Storage.Save();

            Assert.Contains(order.ToString(), File.ReadAllText(path));
        }

        [Fact]
        public void UnreachableServiceGivesNullAnErrorMessageAndNoSettings()
        {
            // Stops the service to make it unreachable. It is restarted in finally because later
            // tests need it.
            host.Service.Stop();
            try
            {
                host.Errors.Clear();
                Assert.Null(Fennovex.GetInvoice(1));
                Assert.NotEmpty(host.Errors);

                Fennovex.UpdateSettings();
                Assert.Null(Fennovex.TerminalSettings);
            }
            finally
            {
                host.Service.Start();
            }
        }
    }
}
