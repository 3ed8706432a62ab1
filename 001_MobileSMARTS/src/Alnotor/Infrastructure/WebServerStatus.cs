/*
 * Carries a web server's state as a code plus error text; the admin window shows that text
 * whenever the code is not Started.
 */
namespace Alnotor.Infrastructure
{
    /// <summary>
    /// Состояние web-сервера (сервера данных или печати).
    /// </summary>
    public class WebServerStatus
    {
        public enum StatusCode
        {
            Disabled,
            InProgress,
            Started,
            Stopped,
            Error,
            NoConnection,
        }

        public StatusCode Code { get; set; }

        public string ErrDescription { get; set; }
    }
}
