using System;
using System.Net.Http;
using System.Security.Authentication;

namespace Ralvelia.Utils
{
    /// <summary>
    /// Robustesse RĂŠseau â fallback TLS 1.2 avec **activation conservatrice**.
    /// 
    /// - Le fallback reste l'outil de diagnostic general (`TlsFallback.Activate(reason)`) mais `HttpClient`
    ///   renvoyĂŠ par `CreateClient()` n'active TLS 1.2 qu'**aprĂ¨s** `Activate` explicite. Par dĂŠfaut, les
    ///   `HttpClient` utilisent la nĂŠgociation systĂ¨me.
    /// - `CreateTls12Client()` est conservĂŠ explicite si l'appelant veut **volontairement** TLS 1.2.
    /// - `IsTlsHandshakeFailure` reste utilisable par les appelants de `CreateClient` qui veulent dĂŠtecter
    ///   un ĂŠchec de handshake TLS.
    /// </summary>
    public static class TlsFallback
    {
        // Drapeau volatile : pas de verrou, simple boolĂŠen partagĂŠ inter-threads.
        private static volatile bool _isActive;

        /// <summary>Vrai une fois Activate() appelĂŠ.</summary>
        public static bool IsActive => _isActive;

        /// <summary>
        /// Active explicitement le fallback TLS 1.2. AppelĂŠ quand on dĂŠtecte un ĂŠchec TLS prĂŠ-existant.
        /// Ne fait rien si dĂŠjĂ  actif.
        /// </summary>
        public static void Activate(Exception reason)
        {
            // Once set, the flag is never cleared, so the fallback lasts for the rest of the
            // process; the reason argument is not stored.
            if (_isActive) return;
            _isActive = true;
        }

        /// <summary>
        /// HttpClient avec `SslProtocols = Tls12` explicitement forcĂŠ.
        /// </summary>
        public static HttpClient CreateTls12Client()
        {
            // HttpClient indĂŠpendant (pas de mutation du HttpClient.Default.Handler global).
            return new HttpClient(new HttpClientHandler
            {
                SslProtocols = SslProtocols.Tls12
            });
        }

        /// <summary>
        /// HttpClient standard. ĂGAL Ă <see cref="CreateTls12Client"/> UNIQUEMENT si <see cref="Activate"/>
        /// a ĂŠtĂŠ appelĂŠ. Dans le cas normal, retourne un HttpClient avec la nĂŠgociation systĂ¨me.
        /// </summary>
        public static HttpClient CreateClient()
        {
            // Read on every call, so clients created before Activate keep system negotiation while
            // all later ones get TLS 1.2.
            if (!_isActive)
            {
                // Retourne un HttpClient simple non mutĂŠ
                return new HttpClient();
            }

            // Activation explicite par l'appelant : forcer TLS 1.2 pour ce client.
            return CreateTls12Client();
        }

        /// <summary>
        /// DĂŠtecte si une exception correspond Ă  un ĂŠchec TLS handshake (HttpRequestError.SecureConnectionError
        /// ou AuthenticationException). Permet d'activer le fallback uniquement sur ce cas spĂŠcifique,
        /// sans bricoler l'ensemble des autres types d'erreurs rĂŠseau.
        /// </summary>
        public static bool IsTlsHandshakeFailure(Exception ex)
        {
            // Walks the InnerException chain from the outermost exception; a null argument skips
            // the loop and yields false.
            for (var e = ex; e != null; e = e.InnerException)
            {
                // Only the SecureConnectionError category counts; other HttpRequestException
                // errors such as name resolution or connection refused fall through and return
                // false unless an inner exception matches.
                if (e is HttpRequestException hre && hre.HttpRequestError == HttpRequestError.SecureConnectionError)
                {
                    return true;
                }
                // AuthenticationException is matched at any depth, so a failure raised directly by
                // SslStream counts as well as one wrapped by HttpClient.
                if (e is AuthenticationException) return true;
            }
            return false;
        }
    }
}
