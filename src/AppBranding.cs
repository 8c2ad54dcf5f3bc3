namespace CaltaVia;

internal static class AppBranding
{
    internal const string Name = "安和医疗";

    /// <summary>
    /// The portal's host: only its https pages may talk to the bridges.
    /// </summary>
    internal const string PortalHost = "oa.health-office.example";
}
