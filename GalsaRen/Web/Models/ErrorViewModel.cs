/*
 * Model of the error page: the request id shown when there is one.
 */
namespace GalsaRen.Web.Models
{
    public class ErrorViewModel
    {
        public string? RequestId { get; set; }

        public bool ShowRequestId => !string.IsNullOrEmpty(RequestId);
    }
}
