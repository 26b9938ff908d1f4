/*
 * Sets up a test host that registers itself as the plug-in context's log, integration and
 * operation services, loads a terminal from terminal.json, starts a Service on a fixed local
 * address and activates that terminal. Tests read back error messages through Errors and can swap
 * the data folder through Folder.
 */
using FennovexService;
using Newtonsoft.Json;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Data.Orders;
using Resto.Front.Api.V5.Data.Security;
using Resto.Front.Api.V5.UI;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

namespace Resto.Front.Api.MivaNia.Tests
{
    /// <summary>
    /// Plays the host for the tests: a fresh data folder, the log, the operation service's messages,
    /// and the payment service's stand-in on the server address of App.config, with the terminal activated.
    /// </summary>
    public sealed class Host : ILog, IIntegrationService, IOperationService, IDisposable
    {
        public const string Server = "http://127.0.0.1:8766/";
        /// <summary>
        /// Only AddErrorMessage fills this list, and the source argument is dropped.
        /// </summary>
        public readonly List<string> Errors = new List<string>();
        public readonly Service Service;
        public readonly Terminal Terminal;
        /// <summary>
        /// Each Host gets its own new temp folder, which GetDataStorageDirectoryPath returns.
        /// </summary>
        public string Folder = NewFolder();

        public Host()
        {
            // These are set before the service starts and the terminal is activated, so any
            // PluginContext calls those steps make reach this host.
            PluginContext.Log = this;
            PluginContext.Integration = this;
            PluginContext.Operations = this;
            var terminalFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "terminal.json");
            // The same file also configures the Service on the next line, so both share one
            // terminal.
            Terminal = JsonConvert.DeserializeObject<Terminal>(File.ReadAllText(terminalFile));
            Service = new Service(Server, terminalFile);
            Service.Start();
            // As the activation button does: the terminal id is kept in the plug-in's settings.
            var settings = (ApplicationSettingsBase)typeof(Fennovex).Assembly.GetType("Resto.Front.Api.MivaNia.Properties.Settings").GetProperty("Default").GetValue(null);
            settings["terminal"] = Terminal.Subject;
            MivaNia.GenerateAndSaveKeys(null, null, null);
            Fennovex.Activate(Terminal.Subject, Terminal.Secret, Terminal.Serial);
        }

        /// <summary>
        /// A GUID name gives every call a distinct, empty folder.
        /// </summary>
        public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        /// <summary>
        /// Only the service is stopped; temp folders are left on disk.
        /// </summary>
        public void Dispose() => Service.Stop();

        public void Info(string message) { }
        public void Error(string message) { }
        public string GetDataStorageDirectoryPath() => Folder;
        public void AddErrorMessage(string message, string source) => Errors.Add(message);
        public void AddNotificationMessage(string message, string source) { }
        public void AddWarningMessage(string message, string source) { }

        /// <summary>
        /// These throw so a test that reaches unsupported host features fails at once.
        /// </summary>
        public IDisposable AddButton(string caption, Action<IViewManager, IReceiptPrinter, IProgressBar> callback) => throw new NotSupportedException();
        public IDisposable RegisterPaymentSystem(IExternalPaymentProcessor paymentSystem) => throw new NotSupportedException();
        public void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials) => throw new NotSupportedException();
        public ICredentials AuthenticateByPin(string pin) => throw new NotSupportedException();
    }
}
