/*
 * Base shapes for all requests and responses; the plug-in treats an Errno of 0 as success.
 */
using Resto.Front.Api.MivaNia.Properties;

namespace Resto.Front.Api.MivaNia
{
    public class BaseRequest
    {
        public string Request { get; set; }
        public string Subject { get; set; }

        /// <summary>
        /// Read when each request object is created, not when it is sent.
        /// </summary>
        public int Session { get; set; } = Settings.Default.session;

    }

    public class BaseResponse
    {
        public string Reply { get; set; }
        public string ID { get; set; }
        public string Subject { get; set; }
        public int Errno { get; set; }
        public string Error { get; set; }
    }

}
