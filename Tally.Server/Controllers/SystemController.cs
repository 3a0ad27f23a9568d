using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace Tally.Server.Controllers;

/// <summary>Service metadata.</summary>
[ApiController]
[AllowAnonymous]
[Route("api/system")]
public class SystemController(IConfiguration _configuration) : ControllerBase
{
    /// <summary>Returns the running version.</summary>
    [HttpGet("version")]
    public IActionResult Version() => Content(_configuration["Version"]!, "text/plain");

    /// <summary>
    /// Answers 204 without touching any service. It can be reached without signing in, so it shows
    /// only that the server is answering.
    /// </summary>
    [HttpGet("heartbeat")]
    public IActionResult Heartbeat() => NoContent();

    /// <summary>Returns the client configuration.</summary>
    [HttpGet("client-config")]
    public ActionResult<ClientConfig> GetClientConfig()
    {
        // The three values are read per request from configuration, and the null-forgiving
        // operator does not check them. If a key is absent, its field in the response is null.
        var oidcSection = _configuration.GetSection("Authentication:Oidc");
        return new ClientConfig
        {
            Authority = oidcSection["Authority"]!,
            Audience = oidcSection["Audience"]!,
            ClientId = oidcSection["ClientId"]!
        };
    }
}

/// <summary>Client-side configuration returned by <c>GET /api/system/client-config</c>.</summary>
public class ClientConfig
{
    /// <summary>The identity provider URL the browser signs users in against.</summary>
    public string? Authority { get; set; }

    /// <summary>The audience the browser must request on its tokens.</summary>
    public string? Audience { get; set; }

    /// <summary>The client identifier the browser signs in as.</summary>
    public string? ClientId { get; set; }
}
