// Stand-in for the maker's shared library (Cloud.Dralenex.Shared): errors that carry their HTTP status.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Cloud.Dralenex.Shared.Web.Exceptions;

namespace Cloud.Dralenex.Shared.Web.Exceptions
{
    /// <summary>An error answered with its status code and its message as plain text.</summary>
    public class HttpException(int statusCode, string message) : Exception(message)
    {
        public int StatusCode { get; } = statusCode;
    }
}

namespace Cloud.Dralenex.Shared.Web.Middlewares
{
    public static class HttpExceptionMiddleware
    {
        /// <summary>
        /// Answers an HttpException, or an exception <paramref name="map"/> turns into one, with its
        /// status and message; anything else goes on to the default handling.
        /// </summary>
        public static IApplicationBuilder UseHttpException(this IApplicationBuilder app, Func<Exception, HttpException?> map) =>
            app.Use(async (context, next) =>
            {
                try
                {
                    await next(context);
                }
                catch (Exception exception) when (!context.Response.HasStarted && (exception as HttpException ?? map(exception)) is { } error)
                {
                    context.Response.Clear();
                    context.Response.StatusCode = error.StatusCode;
                    context.Response.ContentType = "text/plain; charset=utf-8";
                    await context.Response.WriteAsync(error.Message);
                }
            });
    }
}
