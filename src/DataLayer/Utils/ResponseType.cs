/*
 * Envelope the repositories answer with: an HTTP-style status code, a title and any payload.
 */
namespace DataLayer.Utils
{
    public class ResponseType
    {
        public int StatusCode { get; set; }
        public string Title { get; set; }
        public object Data { get; set; }
    }
}
