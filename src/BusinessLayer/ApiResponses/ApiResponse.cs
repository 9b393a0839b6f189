/*
 * Builds the ResponseType envelope the services return: response gives status 200 and
 * errorResponse gives 400, each with a title and optional data that defaults to null.
 */
using DataLayer.Utils;

namespace BusinessLayer.ApiResponses
{
    public class ApiResponse
    {
        public ResponseType response(string title, object data = null)
        {
            return new ResponseType { StatusCode = 200, Title = title, Data = data };
        }

        public ResponseType errorResponse(string title, object data = null)
        {
            return new ResponseType { StatusCode = 400, Title = title, Data = data };
        }
    }
}
