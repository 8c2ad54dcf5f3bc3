using System;

namespace CaltaVia;

internal static class AppBranding
{
    internal const string Name = "安和医疗";

    /// <summary>
    /// The portal's host: only its https pages may talk to the bridges.
    /// </summary>
    internal const string PortalHost = "oa.health-office.example";

    /// <summary>
    /// An https address on the portal host itself: default port, no user info.
    /// </summary>
    internal static bool IsPortalUri(Uri? uri)
        => uri is { IsAbsoluteUri: true } &&
           uri.Scheme == Uri.UriSchemeHttps &&
           uri.IsDefaultPort &&
           uri.UserInfo.Length == 0 &&
           uri.Host.Equals(PortalHost, StringComparison.OrdinalIgnoreCase);
}
