/// <summary>
/// Prints a console notice when the Authorization header is missing or empty, then always passes
/// the request on.
/// </summary>
public class LogMiddleware
{
    private readonly RequestDelegate _next;

    public LogMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context)
    {
        var authHeader = context.Request.Headers["Authorization"].ToString();

        if (string.IsNullOrEmpty(authHeader))
        {
            Console.WriteLine("Unauthorized access");
        }
        await _next(context);
    }
}
