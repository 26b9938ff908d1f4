/*
 * Connects the payment server to the POS as an external payment processor. Pay offers WeChat and
 * Alipay, plus Fennovex or Offline when the cached terminal settings allow them. For the token
 * variants it requests a QR, prints it and polls the invoice until it is paid; for Offline it
 * sends a scanned customer code. A wait window on the UI thread lets the cashier abort, and an
 * attempt not marked paid ends with a cancel request. On success the server response is stored as
 * rollback data, which ReturnPayment later reads to reverse or refund the invoice.
 */
using System;
using System.Windows;
using Resto.Front.Api.V5.Data.Cheques;
using Resto.Front.Api.V5.Data.Orders;
using Resto.Front.Api.V5.Data.Organization;
using Resto.Front.Api.V5.Data.Payments;
using Resto.Front.Api.V5.Data.View;
using Resto.Front.Api.V5.Exceptions;
using Resto.Front.Api.V5.UI;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Data.Security;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Threading;
using Resto.Front.Api.V5.Extensions;

namespace Resto.Front.Api.MivaNia
{
	/// <summary>
	/// Derives from MarshalByRefObject so the host can call it through a remoting proxy;
	/// wait_window is the state shared between Pay and its UI callbacks.
	/// </summary>
	internal sealed class FennovexPaymentProcessor : MarshalByRefObject, IExternalPaymentProcessor
	{

        /// <summary>
        /// Holds the wait window currently shown, touched only through the UI dispatcher; Pay
        /// closes any leftover window before opening a new one and closes it again in its finally
        /// block.
        /// </summary>
        private WaitWindow wait_window = null;

		/// <summary>
		/// A null lease means the remoting object never expires, so a proxy the host holds stays
		/// valid.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

        private const string paymentSystemKey = "Fennovex";
        /// <summary>
        /// The name doubles as the chooser entry matched by the Fennovex case in Pay, so renaming
        /// it changes that match.
        /// </summary>
        private const string paymentSystemName = "Fennovex";

        /// <summary>
        /// Refuses to start a payment while no terminal settings are cached, which stays the case
        /// until UpdateSettings succeeds.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar)
        {
            if (Fennovex.TerminalSettings == null)
            {
                throw new PaymentActionFailedException("Терминал не настроен. Пожалуйста активируйте терминал или обновите настройки перед продолжением.");
            }
        }

		public void Pay(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar)
		{
            // The invoice id is local time to the second as fourteen digits, year through seconds,
            // so two attempts in the same second get the same id.
            long transaction_id = long.Parse(DateTime.Now.ToString("yyyyMMddHHmmss"));

            bool paid = false;

            try
            {
                // If TerminalSettings is null, reading Allowed throws here and the general catch
                // wraps it.
                List<string> payment_vars = new List<string>() { "WeChat", "Alipay" };
                if (Fennovex.TerminalSettings.Allowed.Online) payment_vars.Add(paymentSystemName);
                if (Fennovex.TerminalSettings.Allowed.Offline) payment_vars.Add("Offline");


                int index = viewManager.ShowChooserPopup("Выберите вид оплаты", payment_vars);

                // -1 means the chooser was dismissed; the finally block still sends a cancel for
                // the unused id.
                if(index == -1)
                {
                    throw new PaymentActionFailedException("Не выбран вид оплаты");
                }

                string variant = payment_vars[index];

                PaymentResponse response = null;

                bool cancel = false;

                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

                switch (variant)
                {
                    case "Online":
                        string qr_string = Fennovex.GenerateQrCode(transaction_id);

                        PluginContext.Log.Info(qr_string);

                        printer.Print(new ReceiptSlip()
                        {
                            Doc = GetQr(variant, qr_string, sum)

                        });
                        progressBar.ChangeMessage($"Оплатите заказ, используя QR код");

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            wait_window?.Close();
                            wait_window = new WaitWindow("Пожалуйста, подождите");

                            wait_window.Closing += (o, e) =>
                            {
                                cancellationTokenSource.Cancel();
                                cancel = true;
                            };

                            wait_window.Show();
                        });

                        response = Fennovex.PaymentOnline(transaction_id, sum, cancellationTokenSource.Token);

                        break;
                    case "Offline":

                        // The code arrives through the card input popup as Track2; a result of
                        // another type or a null Track2 leaves qr null.
                        string qr = (viewManager.ShowInputPopup("Считайте QR код клиента", InputTypes.Card) as ICardInputResult)?.Track2;
                        if (qr == null)
                        {
                            throw new PaymentActionFailedException("Не считан код");
                        }

                        // Closing this window cancels the token, so Send stops polling and returns
                        // null, and it sets cancel so the attempt ends as cancelled and not as
                        // failed.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            wait_window?.Close();
                            wait_window = new WaitWindow("Пожалуйста, подождите");

                            wait_window.Closing += (o, e) =>
                            {
                                cancellationTokenSource.Cancel();
                                cancel = true;
                            };

                            wait_window.Show();
                        });

                        response = Fennovex.PaymentOffline(transaction_id, sum, qr, cancellationTokenSource.Token);
                        break;
                    case "Fennovex":
                    case "Alipay":
                    case "WeChat":
                        switch (variant)
                        {
                            case "Fennovex":
                                response = Fennovex.PaymentFennovex(transaction_id, sum);
                                break;
                            case "WeChat":
                                response = Fennovex.PaymentWeChat(transaction_id, sum);
                                break;
                            case "Alipay":
                                response = Fennovex.PaymentAlipay(transaction_id, sum);
                                break;
                        }

                        // A failed token request has no QR to print, so it throws before the slip;
                        // a null response and a nonzero Errno both take this path.
                        if (response?.Errno != 0)
                        {
                            throw new PaymentActionFailedException("Ошибка при создании платежа");
                        }

                        printer.Print(new ReceiptSlip()
                        {
                            Doc = GetQr(variant, response.QR, sum)

                        });

                        progressBar.ChangeMessage($"Оплатите заказ, используя QR код");

                        // Closing this window only sets cancel, since these requests take no
                        // token; the loop below sees it on its next pass, within about a second.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            wait_window?.Close();
                            wait_window = new WaitWindow("Пожалуйста, подождите");

                            wait_window.Closing += (o, e) =>
                            {
                                cancel = true;
                            };


                            wait_window.Show();
                        });


                        // Polls the invoice once a second and stops on cancel, a null response, a
                        // nonzero Errno or Paid; the last response decides the outcome below.
                        do
                        {
                            Thread.Sleep(1000);
                            response = Fennovex.GetInvoice(transaction_id);
                        } while (!cancel && response != null && response.Errno == 0 && !response.Paid);

                        break;
                }

                // Cancel is checked first, so a wait the cashier aborted reports as cancelled even
                // when the last poll returned null.
                if (cancel)
                {
                    throw new PaymentActionFailedException("Операция отменена");
                }

                // Shows the server's Error text when there is one, and a generic message
                // otherwise, including for a null response.
                if (response?.Errno != 0)
                {
                    throw new PaymentActionFailedException(response?.Error ?? "Не удалось провести платеж");
                }

                if (response.Paid)
                {
                    // For Offline the server names the payment system the customer actually used,
                    // so reports show that system.
                    if (variant == "Offline") variant = response.System;
                    PluginContext.Log.Info($"Paid");
                    // The whole response is kept as rollback data; ReturnPayment reads it back to
                    // find the invoice to reverse or refund.
                    context.SetRollbackData(response);
                    context.SetInfoForReports(variant, variant);
                    paid = true;
                }
                else
                {
                    throw new PaymentActionFailedException("Заказ не оплачен");
                }
            }
            catch (PaymentActionFailedException e)
            {
                // Exceptions of this type already carry text for the cashier, so they are only
                // logged and rethrown; any other exception is wrapped below so the host always
                // receives this type.
                PluginContext.Log.Error(e.Message);
                throw;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());

                throw new PaymentActionFailedException(e.Message);
			}
            finally
            {
                // Any attempt not marked paid, whether the chooser was dismissed, the cashier
                // cancelled or an exception was thrown, asks the server to cancel its invoice;
                // Send catches its own errors, so this call does not throw over the original
                // exception.
                if (!paid)
                {
                    Fennovex.CancelPayment(transaction_id);
                }

                // Closing the window here also raises its Closing handler, but cancel and the
                // token are no longer read by then.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    wait_window?.Close();
                });
            }
		}

        /// <summary>
        /// Builds the slip markup with the name and the sum centered around the QR code. The sum
        /// uses #.0#, so 150 prints 150.0, 99.5 prints 99.5 and 0.5 prints .5, with the current
        /// culture's decimal separator.
        /// </summary>
        public XElement GetQr(string name, string qr, decimal sum)
        {
            return new XElement("doc",
                            new XElement("center", name),
                            new XElement("qrcode", qr),
                            new XElement("center", $"{sum.ToString("#.0#")} RUB"));
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar)
		{
			// An emergency cancel is handled exactly as a return.
			ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context, progressBar);
		}

		public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar)
		{
            try
            {
                // A fresh id for the reversal or refund itself, built the same way as in Pay.
                long transaction_id = long.Parse(DateTime.Now.ToString("yyyyMMddHHmmss"));

                if(Fennovex.TerminalSettings == null)
                {
                    throw new PaymentActionFailedException("Не настроен терминал. Невозможно произвести возврат");
                }

                // At least one of reversal or refund must be allowed before any request is sent.
                if (!(Fennovex.TerminalSettings.Allowed.Refund || Fennovex.TerminalSettings.Allowed.Reversal))
                {
                    throw new PaymentActionFailedException("Отмена и возврат чека не разрешены для данного терминала");
                }

                // This is the response Pay stored on success; without it there is no invoice to
                // return against.
                PaymentResponse rollback_info = context.GetRollbackData<PaymentResponse>();

                if(rollback_info == null)
                {
                    throw new PaymentActionFailedException("Невозможно произвести возврат");
                }

                // Обновление информации по транзакции перед выполнением запроса
                rollback_info = Fennovex.GetInvoice(rollback_info.Invoice);

                PaymentResponse response = null;
                // Reversal is tried first, when both the refreshed invoice and the terminal allow
                // it, and refund is the fallback; when neither applies, response stays null and
                // the generic return error is thrown.
                if (rollback_info.Reversible && Fennovex.TerminalSettings.Allowed.Reversal)
                {
                    // sum is sent as given and converted to minor units in the request.
                    response = Fennovex.ReversePayment(transaction_id, rollback_info.Invoice, sum);
                }else if (rollback_info.Refundable && Fennovex.TerminalSettings.Allowed.Refund)
                {
                    response = Fennovex.RefundPayment(transaction_id, rollback_info.Invoice, sum);
                }

                if(response?.Errno == 0)
                {
                    PluginContext.Log.Info("Reverse success");
                }
                else
                {
                    throw new PaymentActionFailedException(response?.Error ?? "Ошибка при возврате");
                }
            }
            catch (PaymentActionFailedException e)
            {
                PluginContext.Log.Error(e.Message);
                throw;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());

                throw new PaymentActionFailedException(e.Message);
            }
        }

        /// <summary>
        /// Sets the sum and bounds of the new payment item from the terminal limits; with no
        /// settings loaded, both bounds stay null.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar)
        {
            decimal? min = null;
            decimal? max = null;

            // Limits come in minor units and are turned into currency here, so a Minimum of 5000
            // gives 50.00.
            if (Fennovex.TerminalSettings?.Limits.Minimum != null)
            {
                min = Fennovex.TerminalSettings.Limits.Minimum / 100m;
            }
            if (Fennovex.TerminalSettings?.Limits.Maximum != null)
            {
                max = Fennovex.TerminalSettings.Limits.Maximum / 100m;
            }

            // The payment sum starts at the minimum, or at 0 when no minimum is set or no settings
            // are loaded, and is bounded by min and max.
            operationService.ChangePaymentItemSum(min ?? 0m, min, max, paymentItem, order, operationService.AuthenticateByPin("PIN_PLACEHOLDER"));
        }

        /// <summary>
        /// Returns false for every item without looking at its arguments.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar)
        {
            return false;
        }

        /// <summary>
        /// The key and the display name come from the same string value.
        /// </summary>
        public string PaymentSystemKey => paymentSystemKey;

        public string PaymentSystemName => paymentSystemName;
    }
}
