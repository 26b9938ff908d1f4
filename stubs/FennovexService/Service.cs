// Stand-in for the QR payment service that the plug-in's `server` setting names. It serves the
// one terminal of terminal.json, keeps its invoices in memory and speaks the protocol of
// Fennovex.Send: a signed JSON POST to one URL, routed by the request's Request field.
// A GET of {prefix}pay/{invoice}, the URL in an invoice's QR, is the customer paying it.
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Resto.Front.Api.MivaNia;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace FennovexService
{
    /// <summary>The terminal's settings as terminal.json gives them, with its activation code.</summary>
    public class Terminal : TerminalResponse
    {
        public string Secret { get; set; }

        public bool ShouldSerializeSecret() => false;
    }

    public class Service
    {
        /// <summary>How long pos/payment/online waits for the customer, under the plug-in's 5-minute timeout.</summary>
        static readonly TimeSpan OnlineWait = TimeSpan.FromMinutes(4);
        static readonly Dictionary<string, string> Systems = new Dictionary<string, string>
        {
            ["fennovex"] = "Fennovex", ["wechat"] = "WeChat", ["alipay"] = "Alipay",
        };

        readonly string prefix;
        readonly Terminal terminal;
        readonly Dictionary<long, PaymentResponse> invoices = new Dictionary<long, PaymentResponse>();
        readonly HashSet<long> cancelled = new HashSet<long>();
        readonly object state = new object();
        AsymmetricKeyParameter key;
        long lastInvoice;
        HttpListener listener;

        public Service(string prefix, string terminalFile)
        {
            this.prefix = prefix;
            terminal = JsonConvert.DeserializeObject<Terminal>(File.ReadAllText(terminalFile));
        }

        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8765/";
            new Service(prefix, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "terminal.json")).Start();
            Console.WriteLine($"Fennovex stand-in listening on {prefix}; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            var listening = listener;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var context = listening.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(context));
                    }
                }
                catch (HttpListenerException)
                {
                    // Stop closed the listener.
                }
                catch (ObjectDisposedException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Close();

        void Handle(HttpListenerContext context)
        {
            string reply;
            try
            {
                if (context.Request.HttpMethod == "GET")
                    reply = PayByQr(context.Request.Url.AbsolutePath);
                else
                    reply = Answer(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd(), context.Request.Headers["X-Signature"]);
            }
            catch (Exception e)
            {
                reply = JsonConvert.SerializeObject(new BaseResponse { Subject = terminal.Subject, Errno = 1, Error = e.Message });
                if (context.Request.HttpMethod == "GET") context.Response.StatusCode = 409;
            }
            var bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        static void Check(bool ok, string error)
        {
            if (!ok) throw new InvalidOperationException(error);
        }

        /// <summary>Checks a base64 ECDSA/SHA-256 signature of the body's UTF-8 bytes.</summary>
        public static bool Verify(AsymmetricKeyParameter publicKey, string body, string signature)
        {
            var signer = SignerUtilities.GetSigner("SHA-256withECDSA");
            signer.Init(false, publicKey);
            var bytes = Encoding.UTF8.GetBytes(body);
            signer.BlockUpdate(bytes, 0, bytes.Length);
            try
            {
                return signer.VerifySignature(Convert.FromBase64String(signature ?? ""));
            }
            catch (Exception)
            {
                return false;
            }
        }

        string PayByQr(string path)
        {
            var payPath = new Uri(prefix).AbsolutePath + "pay/";
            lock (state)
            {
                Check(path.StartsWith(payPath), "Неизвестный адрес");
                var invoice = Find(long.Parse(path.Substring(payPath.Length)));
                Check(Payable(invoice), "Счет уже оплачен, отменен или просрочен");
                invoice.Paid = true;
                Monitor.PulseAll(state);
                return JsonConvert.SerializeObject(invoice);
            }
        }

        string Answer(string body, string signature)
        {
            var request = JsonConvert.DeserializeObject<BaseRequest>(body);
            Check(request.Subject == terminal.Subject, "Неизвестный терминал");
            lock (state)
            {
                var response = Route(request, body, signature);
                response.Subject = terminal.Subject;
                response.Reply = request.Request;
                return JsonConvert.SerializeObject(response);
            }
        }

        static T Parse<T>(string body) => JsonConvert.DeserializeObject<T>(body);

        BaseResponse Route(BaseRequest request, string body, string signature)
        {
            if (request.Request == "pos/service/activate")
            {
                var activation = Parse<TerminalActivateRequest>(body);
                var offered = PublicKeyFactory.CreateKey(Convert.FromBase64String(activation.Key));
                Check(Verify(offered, body, signature), "Неверная подпись запроса");
                Check(activation.Secret == terminal.Secret, "Неверный код активации");
                key = offered;
                return Settings(request);
            }
            Check(key != null, "Терминал не активирован");
            Check(Verify(key, body, signature), "Неверная подпись запроса");
            PaymentResponse invoice;
            switch (request.Request)
            {
                case "pos/service/settings":
                    return Settings(request);
                case "pos/token/fennovex":
                case "pos/token/wechat":
                case "pos/token/alipay":
                    var token = Parse<OnlinePaymentRequest>(body);
                    return NewInvoice(request, token.Invoice, token.Amount, TimeSpan.FromMinutes(token.TTL), "token", Systems[request.Request.Substring("pos/token/".Length)]);
                case "pos/payment/online":
                    var online = Parse<OnlinePaymentRequest>(body);
                    invoice = NewInvoice(request, online.Invoice, online.Amount, OnlineWait, "online", "Fennovex");
                    for (var until = DateTime.Now + OnlineWait; !invoice.Paid && DateTime.Now < until;)
                        Monitor.Wait(state, until - DateTime.Now);
                    return State(invoice, request.Session);
                case "pos/payment/offline":
                    var offline = Parse<OfflinePaymentRequest>(body);
                    Check(!string.IsNullOrEmpty(offline.Token), "Не передан код клиента");
                    invoice = NewInvoice(request, offline.Invoice, offline.Amount, TimeSpan.Zero, "offline", SystemOf(offline.Token));
                    invoice.Paid = true;
                    return State(invoice, request.Session);
                case "pos/invoice/get":
                    invoice = Find(Parse<GetInvoiceRequest>(body).Invoice);
                    Check(invoice.Paid || Payable(invoice), "Счет отменен или просрочен");
                    return State(invoice, request.Session);
                case "pos/invoice/cancel":
                    invoice = Find(Parse<CancelRequest>(body).Invoice);
                    Check(!invoice.Paid, "Оплаченный счет нельзя отменить");
                    Check(cancelled.Add(invoice.Invoice), "Счет уже отменен");
                    return State(invoice, request.Session);
                case "pos/payment/reversal":
                case "pos/payment/refund":
                    var reverse = Parse<ReverseRequest>(body);
                    invoice = State(Find(reverse.Reference), request.Session);
                    bool reversal = request.Request == "pos/payment/reversal";
                    Check(reversal ? invoice.Reversible : invoice.Refundable, reversal ? "Отмена платежа невозможна" : "Возврат платежа невозможен");
                    Check(reverse.Amount > 0 && reverse.Amount <= invoice.Amount - invoice.Refunded, "Сумма больше суммы платежа");
                    if (reversal) invoice.Reversed += reverse.Amount;
                    else invoice.Refunded += reverse.Amount;
                    return State(invoice, request.Session);
                case "pos/invoice/session":
                    var paid = invoices.Values.Where(i => i.Session == request.Session && i.Paid && i.Reversed == 0).ToList();
                    return new SessionResponse
                    {
                        Session = request.Session,
                        Invoices = paid.Count,
                        Amount = paid.Sum(i => i.Amount - i.Refunded),
                        Groups = paid.GroupBy(i => i.System).Select(g => new Item
                        {
                            Type = g.First().Type,
                            System = g.Key,
                            Description = terminal.Description?.Shop,
                            Invoices = g.Count(),
                            Amount = g.Sum(i => i.Amount - i.Refunded),
                        }).ToList(),
                    };
                default:
                    throw new InvalidOperationException("Неизвестный запрос " + request.Request);
            }
        }

        TerminalResponse Settings(BaseRequest request)
        {
            terminal.Session = request.Session;
            terminal.Invoice = lastInvoice;
            return terminal;
        }

        PaymentResponse Find(long id)
        {
            Check(invoices.TryGetValue(id, out var invoice), "Счет не найден");
            return invoice;
        }

        PaymentResponse NewInvoice(BaseRequest request, long id, int amount, TimeSpan ttl, string type, string system)
        {
            Check(!invoices.ContainsKey(id), "Счет с таким номером уже есть");
            Check(amount > 0 && amount >= (terminal.Limits?.Minimum ?? 0) && amount <= (terminal.Limits?.Maximum ?? int.MaxValue), "Сумма вне лимитов терминала");
            var now = DateTime.Now;
            var invoice = new PaymentResponse
            {
                Invoice = id,
                Session = request.Session,
                Amount = amount,
                Currency = terminal.Currency?.Code ?? 0,
                Date = now.ToString("s"),
                Expired = (now + ttl).ToString("s"),
                Type = type,
                System = system,
                QR = $"{prefix}pay/{id}",
                Description = terminal.Description?.Shop,
            };
            invoices[id] = invoice;
            lastInvoice = id;
            return invoice;
        }

        bool Payable(PaymentResponse invoice) =>
            !invoice.Paid && !cancelled.Contains(invoice.Invoice) && DateTime.Now <= DateTime.Parse(invoice.Expired, CultureInfo.InvariantCulture);

        /// <summary>Computes what can still be done with the invoice, as seen from the given session.</summary>
        PaymentResponse State(PaymentResponse invoice, int session)
        {
            invoice.Cancelable = !invoice.Paid && !cancelled.Contains(invoice.Invoice);
            invoice.Reversible = invoice.Paid && invoice.Reversed == 0 && invoice.Refunded == 0 && invoice.Session == session && terminal.Allowed.Reversal;
            invoice.Refundable = invoice.Paid && invoice.Reversed == 0 && invoice.Refunded < invoice.Amount && terminal.Allowed.Refund;
            return invoice;
        }

        /// <summary>The payment system of a customer's code: WeChat's codes are 18 digits from 10 to 15, Alipay's 16 to 24 digits from 25 to 30.</summary>
        static string SystemOf(string token) =>
            Regex.IsMatch(token, @"^1[0-5]\d{16}$") ? "WeChat" : Regex.IsMatch(token, @"^(2[5-9]|30)\d{14,22}$") ? "Alipay" : "Fennovex";
    }
}
