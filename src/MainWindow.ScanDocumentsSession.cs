using System.Threading.Tasks;
using System.Windows;

namespace CaltaVia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Outcome of a session probe; Proof is set only for Authenticated.
    /// </summary>
    private sealed record ScanDocumentsSessionProbeResult(ScanDocumentsSessionStatus Status, ScanDocumentsSessionProof? Proof)
    {
        /// <summary>
        /// Only this factory sets a proof; the other three pass null, which keeps Proof set exactly
        /// when Status is Authenticated.
        /// </summary>
        internal static ScanDocumentsSessionProbeResult Authenticated(ScanDocumentsSessionProof proof) => new(ScanDocumentsSessionStatus.Authenticated, proof);

        internal static ScanDocumentsSessionProbeResult AuthRequired() => new(ScanDocumentsSessionStatus.AuthRequired, null);

        internal static ScanDocumentsSessionProbeResult NetworkUnavailable() => new(ScanDocumentsSessionStatus.NetworkUnavailable, null);

        internal static ScanDocumentsSessionProbeResult SessionChanged() => new(ScanDocumentsSessionStatus.SessionChanged, null);
    }

    /// <summary>
    /// Keeps the cookie header and renderer generation the waiter was created for, next to the
    /// completion source it waits on.
    /// </summary>
    private sealed record ScanDocumentsSessionProbeWaiter(
        string CookieHeader,
        long RendererGeneration,
        TaskCompletionSource<ScanDocumentsSessionProbeResult> Completion);
}
