/*
 * Names the address a web request came from, for sign-in logs. Behind a local reverse proxy (the
 * connection comes from loopback) the first X-Forwarded-For entry is taken; otherwise the
 * connection's own remote address.
 */
using System.Net;
using Microsoft.AspNetCore.Http;

namespace TalreZo.Web;

public static class ClientIpResolver
{
    public static string GetClientIp(HttpContext context)
    {
        var remote = context.Connection.RemoteIpAddress;
        if (remote is not null && IPAddress.IsLoopback(remote))
        {
            var forwarded = context.Request.Headers["X-Forwarded-For"].ToString().Split(',')[0].Trim();
            if (IPAddress.TryParse(forwarded, out var ip))
                return ip.ToString();
        }

        return remote is null ? "unknown" : (remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote).ToString();
    }
}
