/*
 * Sends signed JSON requests from the POS plugin to the payment server and returns typed
 * responses. Each public operation builds a request with a path in Request and the terminal from
 * settings, then hands it to Send. Send serializes the request, signs the JSON with the EC key in
 * the plugin's data directory through SignData, and posts it with TimeoutWebClient. It blocks,
 * polling every 100 ms, until the upload finishes or the caller's token is cancelled, then picks
 * the response type from the request path. UpdateSettings caches the terminal settings in
 * TerminalSettings, which the payment processor reads before paying or refunding.
 */
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Resto.Front.Api.MivaNia.Properties;
using Resto.Front.Api.V5;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Resto.Front.Api.MivaNia
{
    /// <summary>
    /// WebClient that sets a timeout on every request it creates; Send builds a new one per call
    /// with one or five minutes.
    /// </summary>
    public class TimeoutWebClient : WebClient
    {

        private TimeSpan timeout;
        private CancellationToken? token;

        public TimeoutWebClient(TimeSpan timeout, CancellationToken? token)
        {
            this.timeout = timeout;
            this.token = token;
        }

        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest w = base.GetWebRequest(uri);
            // Timeout takes whole milliseconds, so one minute becomes 60000.
            w.Timeout = (int)timeout.TotalMilliseconds;
            // Timeout binds only synchronous calls, so an asynchronous upload is aborted once it
            // runs out.
            new CancellationTokenSource(timeout).Token.Register(w.Abort);
            return w;
        }

    }

    public static class Fennovex
    {
        private static string private_key_string
        {
            get;
            set;
        }

        /// <summary>
        /// Holds the last settings fetched by UpdateSettings, or null when none have been fetched
        /// or the last fetch failed; the processor reads Allowed and Limits from it.
        /// </summary>
        public static TerminalResponse TerminalSettings { get; set; }

        /// <summary>
        /// Builds the QR payload by plain concatenation of the prefix, the terminal and QR type
        /// settings and the transaction: terminal T1, type 2 and transaction 7 give SDYT127, and a
        /// null transaction appends nothing.
        /// </summary>
        public static string GenerateQrCode(long? transaction = null)
        {
            return $"SDY{Settings.Default.terminal}{Settings.Default.qr_type}{transaction}";
        }

        public static TerminalResponse Activate(string terminal, string secret, string serial)
        {
            // Keeps only the lines between the first and the last, joined with no separators, so
            // the PEM header and footer are dropped and the base64 body goes out as one string; a
            // file of fewer than three lines yields an empty key.
            string[] public_key_lines = File.ReadAllLines(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "public.key"));
            string public_key = "";
            for(int i = 1; i < public_key_lines.Length-1; i++)public_key += public_key_lines[i];

            return Send(new TerminalActivateRequest()
            {
                Request = "pos/service/activate",
                Subject = terminal,
                Key = public_key,
                Secret = secret,
                Serial = serial,
            }) as TerminalResponse;
        }

        /// <summary>
        /// This is the one call that sets long_request, so it waits up to five minutes, and it
        /// passes the token so that closing the wait window can stop it. Amounts go in minor units
        /// truncated toward zero, so 12.345 becomes 1234.
        /// </summary>
        public static PaymentResponse PaymentOnline(long transaction_id, decimal amount, CancellationToken token)
        {
            return Send(new OnlinePaymentRequest()
            {
                Request = "pos/payment/online",
                Subject = Settings.Default.terminal,
                Invoice = transaction_id,
                Amount = (int)(amount * 100),
                
            }, true, token) as PaymentResponse;
        }
        /// <summary>
        /// Sends the customer's scanned code as Token with the one-minute timeout; the token still
        /// lets Send return null early on cancellation.
        /// </summary>
        public static PaymentResponse PaymentOffline(long tid, decimal sum, string qr, CancellationToken token)
        {
            return Send(new OfflinePaymentRequest()
            {
                Request = "pos/payment/offline",
                Subject = Settings.Default.terminal,
                Invoice = tid,
                Amount = (int)(sum * 100),
                Token = qr
            }, false, token) as PaymentResponse;
        }

        /// <summary>
        /// Asks the server to cancel invoice tid; the processor calls this whenever a payment
        /// attempt ends unpaid.
        /// </summary>
        public static PaymentResponse CancelPayment(long tid)
        {
            return Send(new CancelRequest()
            {
                Request = "pos/invoice/cancel",
                Subject = Settings.Default.terminal,
                Invoice = tid
            }) as PaymentResponse;
        }

        /// <summary>
        /// tid is a fresh transaction for the reversal itself and reference is the original
        /// invoice; RefundPayment sends the same body and differs only in path.
        /// </summary>
        public static PaymentResponse ReversePayment(long tid, long reference, decimal sum)
        {
            return Send(new ReverseRequest() {
                Request = "pos/payment/reversal",
                Subject = Settings.Default.terminal,
                invoice = tid,
                Amount = (int)(sum*100),
                Reference = reference
            }) as PaymentResponse;
        }

        public static PaymentResponse RefundPayment(long tid, long reference, decimal sum)
        {
            return Send(new ReverseRequest()
            {
                Request = "pos/payment/refund",
                Subject = Settings.Default.terminal,
                invoice = tid,
                Amount = (int)(sum * 100),
                Reference = reference
            }) as PaymentResponse;
        }

        /// <summary>
        /// Requests a payment token valid for the TTL setting; the returned PaymentResponse carries
        /// the QR string the processor prints. The WeChat and Alipay calls below differ only in
        /// path.
        /// </summary>
        public static PaymentResponse PaymentFennovex(long transaction_id, decimal amount)
        {
            return Send(new OnlinePaymentRequest()
            {
                Request = "pos/token/fennovex",
                Subject = Settings.Default.terminal,
                TTL = Settings.Default.TTL,
                Invoice = transaction_id,
                Amount = (int)(amount * 100)
            }) as PaymentResponse;
        }
        
        public static PaymentResponse PaymentWeChat(long transaction_id, decimal amount)
        {
            return Send(new OnlinePaymentRequest()
            {
                Request = "pos/token/wechat",
                Subject = Settings.Default.terminal,
                TTL = Settings.Default.TTL,
                Invoice = transaction_id,
                Amount = (int)(amount * 100)

            }) as PaymentResponse;
        }
        public static PaymentResponse PaymentAlipay(long transaction_id, decimal amount)
        {
            return Send(new OnlinePaymentRequest()
            {
                Request = "pos/token/alipay",
                Subject = Settings.Default.terminal,
                TTL = Settings.Default.TTL,
                Invoice = transaction_id,
                Amount = (int)(amount * 100)
            }) as PaymentResponse;
        }

        /// <summary>
        /// Signs the UTF-8 bytes of message with ECDSA over SHA-256 and returns the base64 of the
        /// DER-encoded signature, reading private.key again on every call.
        /// </summary>
        public static string SignData(string message)
        {
            var directory = PluginContext.Integration.GetDataStorageDirectoryPath();
            var msgbytes = Encoding.UTF8.GetBytes(message);
            ECPrivateKeyParameters key;
            // The file is closed at once, so regenerating the keys can overwrite it.
            using (var keyReader = new StreamReader(Path.Combine(directory, "private.key")))
            {
                var pemReader = new PemReader(keyReader);
                // The PEM must decode to a key pair; any other object makes the cast throw, which
                // Send catches and turns into a null response.
                key = ((AsymmetricCipherKeyPair)pemReader.ReadObject()).Private as ECPrivateKeyParameters;
            }
            ISigner signer = SignerUtilities.GetSigner("SHA-256withECDSA");
            signer.Init(true, key);
            signer.BlockUpdate(msgbytes, 0, msgbytes.Length);
            return Convert.ToBase64String(signer.GenerateSignature());
        }

        /// <summary>
        /// Fetches the current invoice state; the processor polls it each second for Paid and reads
        /// Reversible and Refundable from it before a return.
        /// </summary>
        public static PaymentResponse GetInvoice(long transactionId)
        {
            return Send(new GetInvoiceRequest()
            {
                Request = "pos/invoice/get",
                Subject = Settings.Default.terminal,
                Invoice = transactionId
            }) as PaymentResponse;
        }

        public static void UpdateSettings()
        {
            TerminalResponse response = Send(new BaseRequest()
            {
                Request = "pos/service/settings",
                Subject = Settings.Default.terminal,
            }) as TerminalResponse;

            // A null response from a failed Send and a nonzero Errno both clear TerminalSettings,
            // so settings from an earlier fetch do not outlive a failed refresh.
            if(response?.Errno == 0)
            {
                TerminalSettings = response;
                PluginContext.Operations.AddNotificationMessage("Успешно получены настройки терминала", "Fennovex");
            }
            else
            {
                TerminalSettings = null;
                PluginContext.Operations.AddWarningMessage("Не получилось получить информацию по терминалу", "Fennovex");
            }
        }

        /// <summary>
        /// Requests the invoice summary for the given session number.
        /// </summary>
        public static SessionResponse Report(int session)
        {
            return Send(new SessionRequest()
            {
                Request = "pos/invoice/session",
                Subject = Settings.Default.terminal,
                Session = session
            }) as SessionResponse;
        }

        /// <summary>
        /// Network, signing and parsing failures all land in the catch below, which shows an error
        /// message and yields null, so callers test the result with ?. before reading Errno.
        /// </summary>
        private static BaseResponse Send(BaseRequest request, bool long_request = false, CancellationToken? token = null)
        {
            try
            {

                string post_string =  JsonConvert.SerializeObject(request);

                // The signature covers exactly the string that is posted, so the body must not be
                // serialized again or changed after this point.
                string signature = SignData(post_string);

                TimeSpan time_span = TimeSpan.FromMinutes(1);
                if (long_request) time_span = TimeSpan.FromMinutes(5);
                var client = new TimeoutWebClient(time_span, token);

                // Activation bodies are kept out of the log because they carry the terminal
                // secret.
                if (!(request is TerminalActivateRequest)) PluginContext.Log.Info(post_string);

                client.Headers.Add("Content-Type: application/json");
                client.Headers.Add("X-Signature", signature);
                client.Headers.Add("Accept-Language", "ru");
                client.Encoding = Encoding.UTF8;

                string response_string = null;
                Exception upload_error = null;
                bool completed = false;
                // The handler records either the error or the result and then sets completed,
                // which the polling loop below waits on.
                client.UploadStringCompleted += (o, e) =>
                {
                    if (e.Error != null)
                    {
                        upload_error = e.Error;
                    }
                    else if (!e.Cancelled)
                    {
                        response_string = e.Result;
                    }
                    completed = true;
                };

                client.UploadStringAsync(new Uri(Settings.Default.server), post_string);

                // Polls every 100 ms; once the token is cancelled it cancels the upload and
                // returns null at once, without waiting for the completion event.
                while (!completed)
                {
                    if (token != null)
                    {
                        if (token.Value.IsCancellationRequested)
                        {
                            client.CancelAsync();
                            return null;
                        }
                    }
                    Thread.Sleep(100);
                }

                // An upload that the timeout aborted arrives here as the upload error and is
                // rethrown into the catch.
                if (upload_error != null) throw upload_error;

                PluginContext.Log.Info(response_string ?? "");

                // The response type follows the request path; a path not listed here falls to
                // BaseResponse, and a caller casting with as then gets null.
                switch (request.Request)
                {
                    case "pos/service/settings":
                    case "pos/service/activate":
                        return JsonConvert.DeserializeObject<TerminalResponse>(response_string);
                    case "pos/invoice/get":
                    case "pos/payment/online":
                    case "pos/payment/offline":
                    case "pos/token/wechat":
                    case "pos/token/fennovex":
                    case "pos/invoice/cancel":
                    case "pos/token/alipay":
                    case "pos/payment/reversal":
                    case "pos/payment/refund":
                        return JsonConvert.DeserializeObject<PaymentResponse>(response_string);
                    case "pos/invoice/session":
                        return JsonConvert.DeserializeObject<SessionResponse>(response_string);
                    default:
                        return JsonConvert.DeserializeObject<BaseResponse>(response_string);
                }

            }
            catch (Exception e)
            {
                PluginContext.Operations.AddErrorMessage(e.Message, "Fennovex");
                PluginContext.Log.Error(e.ToString());
                return null;
            }
        }
    }
}
