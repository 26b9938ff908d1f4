// Plays the host for a try of the plug-in: console versions of the services that the POS front
// program hands to a plug-in, the plug-in created as the host creates it, then typed commands.
using Resto.Front.Api.MivaNia;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Data.Cheques;
using Resto.Front.Api.V5.Data.Orders;
using Resto.Front.Api.V5.Data.Payments;
using Resto.Front.Api.V5.Data.Security;
using Resto.Front.Api.V5.Data.View;
using Resto.Front.Api.V5.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Example
{
    /// <summary>
    /// One instance plays every host service, so the same object is passed for each service
    /// argument a plug-in call takes.
    /// </summary>
    class Program : ILog, IIntegrationService, INotificationService, IOperationService, IViewManager, IReceiptPrinter, IProgressBar, IPaymentDataContext
    {
        const string Help = "commands: buttons | N (press button N) | close | add | pay SUM | return SUM | quit";

        /// <summary>
        /// Buttons are numbered in the order they were added, from 1 in the "buttons" list and in
        /// "N".
        /// </summary>
        readonly List<KeyValuePair<string, Action<IViewManager, IReceiptPrinter, IProgressBar>>> buttons = new List<KeyValuePair<string, Action<IViewManager, IReceiptPrinter, IProgressBar>>>();
        readonly List<Action<IReceiptPrinter, IProgressBar>> closingHandlers = new List<Action<IReceiptPrinter, IProgressBar>>();
        IExternalPaymentProcessor paymentSystem;
        object rollbackData;

        static void Main()
        {
            var host = new Program();
            // The services must be in PluginContext before the plug-in is created, as the host
            // does it.
            PluginContext.Log = host;
            PluginContext.Integration = host;
            PluginContext.Notifications = host;
            PluginContext.Operations = host;
            var plugin = new MivaNia();
            Console.WriteLine(Help);
            // Prompt gives null at the end of input, so the loop ends on end of input or on
            // "quit", and the plug-in is then disposed.
            for (string line; (line = Prompt(">")) != null && line != "quit";)
            {
                var words = line.Split(' ');
                try
                {
                    // The second word is read as a sum, with a dot as decimal separator whatever
                    // the system culture. A second word that is not a number fails the whole
                    // command, e.g. "pay x".
                    var sum = words.Length > 1 ? decimal.Parse(words[1], CultureInfo.InvariantCulture) : 0m;
                    // A number outside 1..count, 0 included, throws out-of-range and is reported
                    // as failed.
                    if (int.TryParse(line, out int number))
                        host.buttons[number - 1].Value(host, host, host);
                    else if (line == "buttons")
                        for (int i = 0; i < host.buttons.Count; i++) Console.WriteLine($"{i + 1}. {host.buttons[i].Key}");
                    else if (line == "close")
                        host.closingHandlers.ForEach(handler => handler(host, host));
                    else if (line == "add")
                        host.paymentSystem.OnPaymentAdded(null, null, null, host, host, host, host, host);
                    else if (words[0] == "pay")
                    {
                        // As the host does: data is collected before paying. Order, cashier and
                        // point of sale are left null, and each pay gets a new transaction id.
                        host.paymentSystem.CollectData(Guid.Empty, Guid.Empty, null, host, host, host, host);
                        host.paymentSystem.Pay(sum, null, Guid.Empty, Guid.NewGuid(), null, null, host, host, host, host);
                    }
                    else if (words[0] == "return")
                        host.paymentSystem.ReturnPayment(sum, null, Guid.Empty, Guid.NewGuid(), null, null, host, host, host, host);
                    else
                        Console.WriteLine(Help);
                }
                catch (Exception e)
                {
                    // Any failure, the plug-in's included, is printed and the loop goes on.
                    // Commands that need a payment system fail this way until the plug-in
                    // registers one.
                    Console.WriteLine($"[failed] {e.Message}");
                }
            }
            plugin.Dispose();
        }

        static string Prompt(string title)
        {
            Console.Write(title + " ");
            return Console.ReadLine();
        }

        /// <summary>
        /// Runs the release action on every Dispose; nothing stops a second run.
        /// </summary>
        sealed class Subscription : IDisposable
        {
            readonly Action release;
            public Subscription(Action release) => this.release = release;
            public void Dispose() => release();
        }

        /// <summary>
        /// One class answers every input type; only the property for the asked type is set.
        /// </summary>
        sealed class Input : INumberInputResult, INumericStringInputResult, ICardInputResult
        {
            public int Number { get; set; }
            public string NumericString { get; set; }
            public string Track2 { get; set; }
        }

        public void Info(string message) => Console.WriteLine($"[info] {message}");
        public void Error(string message) => Console.WriteLine($"[error] {message}");

        /// <summary>
        /// Creates the folder on each call; an existing one is kept as it is.
        /// </summary>
        public string GetDataStorageDirectoryPath() => Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data")).FullName;

        public IDisposable AddButton(string caption, Action<IViewManager, IReceiptPrinter, IProgressBar> callback)
        {
            var button = new KeyValuePair<string, Action<IViewManager, IReceiptPrinter, IProgressBar>>(caption, callback);
            buttons.Add(button);
            return new Subscription(() => buttons.Remove(button));
        }

        public IDisposable SubscribeOnCafeSessionClosing(Action<IReceiptPrinter, IProgressBar> handler)
        {
            closingHandlers.Add(handler);
            return new Subscription(() => closingHandlers.Remove(handler));
        }

        public IDisposable RegisterPaymentSystem(IExternalPaymentProcessor paymentSystem)
        {
            this.paymentSystem = paymentSystem;
            // One slot only: a second registration replaces the first, and disposing either clears
            // it.
            return new Subscription(() => this.paymentSystem = null);
        }

        public void AddNotificationMessage(string message, string source) => Console.WriteLine($"[notification] {source}: {message}");
        public void AddErrorMessage(string message, string source) => Console.WriteLine($"[error message] {source}: {message}");
        public void AddWarningMessage(string message, string source) => Console.WriteLine($"[warning] {source}: {message}");

        public void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials) =>
            Console.WriteLine($"[payment item] sum {sum}, from {minSum?.ToString() ?? "-"} to {maxSum?.ToString() ?? "-"}");

        /// <summary>No sign-in here: every PIN gives no credentials.</summary>
        public ICredentials AuthenticateByPin(string pin) => null;

        public IInputDialogResult ShowInputPopup(string title, InputTypes inputTypes)
        {
            var text = Prompt($"{title} ({inputTypes}, empty to cancel):");
            // An empty answer, or a non-number where a number is asked, gives null, which reads as
            // cancelled.
            if (string.IsNullOrEmpty(text)) return null;
            if (inputTypes == InputTypes.Card) return new Input { Track2 = text };
            return int.TryParse(text, out int number) ? new Input { Number = number } : null;
        }

        public IInputDialogResult ShowExtendedNumericInputPopup(string title, string subtitle, ExtendedInputSettings settings)
        {
            var text = Prompt($"{title} [{settings.TabTitleNumericString}] (empty to cancel):");
            return string.IsNullOrEmpty(text) ? null : new Input { NumericString = text };
        }

        public int ShowChooserPopup(string title, IReadOnlyList<string> items)
        {
            for (int i = 0; i < items.Count; i++) Console.WriteLine($"  {i}. {items[i]}");
            var text = Prompt($"{title} (number, empty to cancel):");
            // Items are numbered from 0 here, unlike buttons, and cancel gives -1. A non-number
            // throws FormatException to the plug-in.
            return string.IsNullOrEmpty(text) ? -1 : int.Parse(text);
        }

        public void Print(ReceiptSlip slip) => Console.WriteLine($"[printer]{Environment.NewLine}{slip.Doc}");
        public void ChangeMessage(string message) => Console.WriteLine($"[progress] {message}");

        /// <summary>
        /// One slot for all payments: each set overwrites the last.
        /// </summary>
        public void SetRollbackData(object data) => rollbackData = data;
        public object GetRollbackData() => rollbackData;
        public void SetInfoForReports(string name, string description) => Console.WriteLine($"[report info] {name}: {description}");
    }
}
