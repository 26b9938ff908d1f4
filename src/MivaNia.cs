/*
 * Registers the QR payment plug-in with the host: menu buttons for terminal activation, key
 * regeneration, settings refresh and reports, a print-QR button for a static terminal, a
 * session-closing handler and a payment system. Each registration returns a disposable that goes
 * onto one stack, and Dispose releases them in reverse order before stopping any WPF thread the
 * plug-in started. Terminal settings are held in the static Fennovex.TerminalSettings; the
 * constructor loads them only when a public key file exists, and activation replaces them. Reports
 * are built as an XML receipt document and printed through the host's receipt printer. A session
 * counter in user settings numbers the reports and advances each time a cafe session closes.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Resto.Front.Api.MivaNia.Properties;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Attributes;
using Resto.Front.Api.V5.Data.Cheques;
using Resto.Front.Api.V5.Data.View;
using Resto.Front.Api.V5.Extensions;
using Resto.Front.Api.V5.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Xml.Linq;


namespace Resto.Front.Api.MivaNia
{
    /// <summary>
    /// Плагин оплаты по QR: добавляет в меню программы кнопки Fennovex и регистрирует платежную систему.
    /// </summary>
    [PluginLicenseModuleId(21016318)]
    public class MivaNia : IFrontPlugin
    {
        /// <summary>
        /// Стек подписок плагина на события интеграции.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;

        #region Implementation of IDisposable
        /// <summary>
        /// Отписывается от всех событий.
        /// </summary>
        public void Dispose()
        {
            // Pops in reverse order of registration, so the payment system, pushed last, is
            // released first.
            while (subscriptions.Count > 0)
                subscriptions.Pop().Dispose();
            // Runs after the subscriptions are released; it stops only a UI thread that this plug-in
            // started.
            ShutdownUiDispatcher();
        }
        #endregion



        /// <summary>
        /// Инициализирует новый экземпляр класса.
        /// Подписывается на событие добавления кнопок интеграции.
        /// </summary>
        public MivaNia()
        {
            // The setting defaults to 0; raising it to 1 and saving at once makes the first
            // session number 1, a value ReportSession's positive-only input can also ask for.
            if (Settings.Default.session == 0)
            {
                Settings.Default.session++;
                Settings.Default.Save();
            }
            subscriptions = new Stack<IDisposable>();
            PluginContext.Log.Info("SBPPlugin Initialization started.");

            // Buttons are added before any settings are loaded, so activation and key regeneration
            // are offered even when no keys exist yet.
            subscriptions.Push(PluginContext.Integration.AddButton("Fennovex - активация терминала", ActivateTerminal));
            subscriptions.Push(PluginContext.Integration.AddButton("Fennovex - перегенерировать сертификаты", GenerateAndSaveKeys));
            subscriptions.Push(PluginContext.Integration.AddButton("Fennovex - обновить настройки", UpdateSettings));
            subscriptions.Push(PluginContext.Integration.AddButton("Fennovex - текущий отчет", Report));
            subscriptions.Push(PluginContext.Integration.AddButton("Fennovex - отчет по номеру смены", ReportSession));
            subscriptions.Push(PluginContext.Notifications.SubscribeOnCafeSessionClosing(CafeSessionClosing));
            // The print-QR check below depends on this load, since without a public key file
            // nothing is fetched at start-up.
            if (File.Exists(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "public.key")))
            {
                Fennovex.UpdateSettings();
            }
            // Checked only here: a terminal that turns static after a later activation or refresh
            // gets no print-QR button until the plug-in is constructed again, and null settings
            // count as not static.
            if (Fennovex.TerminalSettings?.Static == true)
            {
                subscriptions.Push(PluginContext.Integration.AddButton("Fennovex - распечатать QR", PrintQr));
            }
            FennovexPaymentProcessor paymentSystem = new FennovexPaymentProcessor();
            subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentSystem));
            // Runs after all subscriptions and blocks until the WPF application on its own thread
            // has raised Startup.
            InitializeUiDispatcher();
        }

        /// <summary>
        /// Prints the closing session's report first, then increments and saves the counter; in the
        /// other order the report would ask for the next session instead of the one closing.
        /// </summary>
        public void CafeSessionClosing(IReceiptPrinter rp, IProgressBar pb)
        {
            Report(null, rp, pb);
            Settings.Default.session++;
            Settings.Default.Save();
        }


        /// <summary>
        /// Отчет по текущей смене
        /// </summary>
        /// <param name="vm"></param>
        /// <param name="rp"></param>
        /// <param name="pb"></param>
        public void Report(IViewManager vm, IReceiptPrinter rp, IProgressBar pb)
        {
            Report(rp, Properties.Settings.Default.session);
        }


        /// <summary>
        /// Отчет по выбранной смене
        /// </summary>
        /// <param name="vm"></param>
        /// <param name="rp"></param>
        /// <param name="pb"></param>
        public void ReportSession(IViewManager vm, IReceiptPrinter rp, IProgressBar pb)
        {
            var result = vm.ShowInputPopup("Введите номер смены", InputTypes.OnlyPositiveIntegers);

            // Anything other than a number result, as on cancel, gives null from the as-cast and
            // prints nothing; typing 3 prints the report for session 3.
            if ((result as INumberInputResult)?.Number is int session)
                Report(rp, session);
        }

        /// <summary>
        /// Расчет и печать отчета
        /// </summary>
        /// <param name="rp"></param>
        /// <param name="session">Номер смены</param>
        public void Report(IReceiptPrinter rp, int session)
        {
            // A null response reaches the error branch below, because null compared with 0 is not
            // equal.
            SessionResponse response = Fennovex.Report(session);

            // A failed request prints no report, so no empty report passes for the session's own.
            if (response?.Errno != 0)
            {
                // Shows the server's error text, or a fixed message when the response or its text
                // is null.
                PluginContext.Operations.AddErrorMessage(response?.Error ?? "Не удалось получить отчет", "Fennovex");
                return;
            }

            // The receipt is host markup: left and center lines with np elements between blocks;
            // this first block holds the print date, session, count and total.
            XElement doc = new XElement("doc");
            doc.Add(new XElement("left", DateTime.Now.ToString("dd.MM.yyyy")));
            doc.Add(new XElement("left", "Оплата по QR"));
            doc.Add(new XElement("left", $"Смена: {response.Session}"));
            doc.Add(new XElement("left", $"Кол-во чеков: {response.Invoices}"));
            // Amounts are integers in hundredths: 12345 prints as 123.45, 1200 as 12.0 and 5 as
            // 0.05; the Replace turns a culture's comma separator into a dot.
            doc.Add(new XElement("left", $"Сумма чеков: {((decimal)response.Amount / 100).ToString("0.0#").Replace(",", ".")} РУБ"));
            doc.Add(new XElement("np"));

            if (response.Groups != null)
            {
                // One block per distinct System, each followed by its own rows; a null Groups list
                // prints only the totals block.
                foreach (var system in response.Groups.Select(a => a.System).Distinct())
                {
                    doc.Add(new XElement("center", system));

                    // Scans the whole list again for each system; rows with a null System fall
                    // together under one null heading.
                    foreach (var item in response.Groups.Where(a => a.System == system))
                    {
                        doc.Add(new XElement("left", item.Description));
                        doc.Add(new XElement("left", $"Кол-во чеков: {item.Invoices}"));
                        doc.Add(new XElement("left", $"Сумма чеков: {((decimal)item.Amount / 100).ToString("0.0#").Replace(",", ".")} РУБ"));
                        doc.Add(new XElement("np"));
                    }
                    doc.Add(new XElement("np"));
                }
            }

            rp.Print(new ReceiptSlip() { Doc = doc });
        }

        /// <summary>
        /// Печать QR
        /// </summary>
        /// <param name="vm"></param>
        /// <param name="rp"></param>
        /// <param name="pb"></param>
        public void PrintQr(IViewManager vm, IReceiptPrinter rp, IProgressBar pb)
        {
            // An empty or missing QR, or no loaded settings, prints nothing.
            if (!string.IsNullOrEmpty(Fennovex.TerminalSettings?.QR))
            {
                // Sends the stored QR string as the content of a qrcode element.
                rp.Print(new ReceiptSlip() { Doc = new XElement("qrcode", Fennovex.TerminalSettings.QR) });

            }
        }

        /// <summary>
        /// Обновление настроек из терминала
        /// </summary>
        /// <param name="vm"></param>
        /// <param name="rp"></param>
        /// <param name="pb"></param>
        public void UpdateSettings(IViewManager vm, IReceiptPrinter rp, IProgressBar pb)
        {
            // Refreshes settings on demand; the print-QR button is neither added nor removed here,
            // as that happens only in the constructor.
            Fennovex.UpdateSettings();
        }


        /// <summary>
        /// Активация терминала.
        /// </summary>
        /// <param name="vm"></param>
        /// <param name="rp"></param>
        /// <param name="pb"></param>
        public void ActivateTerminal(IViewManager vm, IReceiptPrinter rp, IProgressBar pb)
        {
            try
            {
                var storagePath = PluginContext.Integration.GetDataStorageDirectoryPath();
                // A pair is generated only when both files are missing; with either one present,
                // activation goes on with the existing files.
                if (!File.Exists(Path.Combine(storagePath, "private.key")) && !File.Exists(Path.Combine(storagePath, "public.key")))
                {
                    GenerateAndSaveKeys(vm, rp, pb);
                }


                // Cast with as, so a cancelled popup or another result type gives null and ends
                // activation without a message.
                var result = vm.ShowExtendedNumericInputPopup("Введите идентификатор терминала", "", new ExtendedInputSettings()
                {
                    EnableNumericString = true,
                    TabTitleNumericString = "Идентификатор"
                }) as INumericStringInputResult;

                if (result == null) return;

                // The id is saved before the activation code is asked for, so cancelling the
                // second popup or a failed activation still leaves the new id stored.
                Properties.Settings.Default.terminal = result.NumericString;
                Properties.Settings.Default.Save();

                var activationCodeResult = vm.ShowExtendedNumericInputPopup("Введите код активации терминала", "", new ExtendedInputSettings()
                {
                    EnableNumericString = true,
                    TabTitleNumericString = "Код активации"
                }) as INumericStringInputResult;

                if (activationCodeResult == null) return;


                // Sends the stored terminal id, the typed code and the serial, which comes from
                // application-scoped settings that have no setter.
                TerminalResponse response = Fennovex.Activate(Properties.Settings.Default.terminal, activationCodeResult.NumericString, Properties.Settings.Default.serial);

                if (response?.Errno == 0)
                {
                    PluginContext.Operations.AddNotificationMessage("Терминал успешно активирован", "Fennovex");
                    // A successful reply becomes the current terminal settings at once, including
                    // its Static flag and QR.
                    Fennovex.TerminalSettings = response;
                }
                else
                {
                    PluginContext.Operations.AddErrorMessage(response?.Error ?? "Ошибка при активации терминала", "Fennovex");
                    // Any failure, a null response included, clears the settings, so PrintQr
                    // prints nothing until they are set again.
                    Fennovex.TerminalSettings = null;
                }
            }
            catch (Exception e)
            {
                // Exceptions from key files, popups or the request are shown to the user and
                // logged in full instead of reaching the host.
                PluginContext.Operations.AddErrorMessage(e.Message, "Fennovex");
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Writes any BouncyCastle key object, private or public, as PEM text.
        /// </summary>
        public static string ToPem(object key)
        {
            // PemWriter writes into the StringWriter and the Flush pushes buffered text through
            // before ToString reads it; no password is applied.
            using (var stringWriter = new StringWriter())
            {
                var pemWriter = new PemWriter(stringWriter);
                pemWriter.WriteObject(key);
                pemWriter.Writer.Flush();

                return stringWriter.ToString();
            }
        }

        /// <summary>
        /// Creates a new pair and overwrites both PEM files in the plug-in's data directory, the
        /// private key unencrypted; run by its button at any time and by activation when neither
        /// file exists.
        /// </summary>
        public static void GenerateAndSaveKeys(IViewManager vm, IReceiptPrinter rp, IProgressBar pb)
        {
            AsymmetricCipherKeyPair kp = CreateECDKey();

            var storagePath = PluginContext.Integration.GetDataStorageDirectoryPath();
            File.WriteAllText(Path.Combine(storagePath, "private.key"), ToPem(kp.Private));
            File.WriteAllText(Path.Combine(storagePath, "public.key"), ToPem(kp.Public));
        }

        static AsymmetricCipherKeyPair CreateECDKey()
        {
            var kpgen = new ECKeyPairGenerator();
            // Strength 256 lets BouncyCastle pick its default 256-bit curve, with SecureRandom
            // supplying the randomness.
            kpgen.Init(new KeyGenerationParameters(new SecureRandom(), 256));

            // Generate key pair
            return kpgen.GenerateKeyPair();
        }

        /// <summary>
        /// The UI thread this plug-in started, or null inside a host that already runs WPF.
        /// </summary>
        private static Thread uiThread;

        private static void InitializeUiDispatcher()
        {
            // A host with its own WPF Application needs nothing started, and uiThread stays null
            // so ShutdownUiDispatcher leaves that application alone.
            if (Application.Current != null)
            {
                // приложение уже запущено
                return;
            }

            using (ManualResetEvent uiThreadStartedSignal = new ManualResetEvent(false))
            {
                // WPF needs its Application and dispatcher on an STA thread; this thread owns them
                // for the plug-in's lifetime.
                uiThread = new Thread(() =>
                {
                    // OnExplicitShutdown keeps the dispatcher running when its windows close; only
                    // ShutdownUiDispatcher ends it.
                    var app = new Application
                    {
                        ShutdownMode = ShutdownMode.OnExplicitShutdown
                    };
                    // Declared first and assigned after, so the handler can remove itself once it
                    // has signalled.
                    StartupEventHandler startupHandler = null;
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;
                    // Run blocks this thread until shutdown, which is why the start is signalled
                    // from Startup and not after Run.
                    app.Run();
                });
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();

                // After this wait Application.Current is set; the event is disposed only once Set
                // has run.
                uiThreadStartedSignal.WaitOne();
            }
        }

        private static void ShutdownUiDispatcher()
        {
            // The host's own application is left running.
            if (uiThread == null) return;
            // Shuts down the dispatcher started above and joins its thread, so Dispose returns
            // only after Run has ended.
            Application.Current.Dispatcher.InvokeShutdown();
            Application.Current.Dispatcher.Thread.Join();
        }
    }
}
