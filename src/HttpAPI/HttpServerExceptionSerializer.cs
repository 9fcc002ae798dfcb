using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Results;

namespace Docker.Service.HttpAPI
{
    /// <summary>
    /// Answers an unhandled exception with 500 and its message and type name as JSON.
    /// </summary>
    public class HttpServerExceptionSerializer : IExceptionHandler
    {
        public Task HandleAsync(ExceptionHandlerContext context, CancellationToken cancellationToken)
        {
            var exception = context.Exception;
            context.Result = new ResponseMessageResult(context.Request.CreateResponse(HttpStatusCode.InternalServerError, new { exception.Message, Type = exception.GetType().Name }));
            return Task.CompletedTask;
        }
    }
}
