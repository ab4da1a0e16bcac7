using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Marketplace.Ebay.Api;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Ebay.Services
{
    /// <summary>
    /// eBay HTTP request signature.
    ///
    /// The signature base is built from the header VALUES (names lower-case, order fixed),
    /// using the @content-digest = "sha-256=:BASE64(SHA256(bodyUtf8)):" rule.
    /// The base is signed with RSASSA-PKCS1-v1_5 SHA-256 using the PKCS#8 private key.
    /// </summary>
    public class EbaySigner
    {
        protected readonly EbayAccountService _accountService;
        protected readonly EbayHttpClient _ebayHttpClient;
        protected readonly EbayLogService _logService;

        public EbaySigner(EbayAccountService accountService, EbayHttpClient ebayHttpClient, EbayLogService logService)
        {
            _accountService = accountService;
            _ebayHttpClient = ebayHttpClient;
            _logService = logService;
        }

        /// <summary>
        /// Adds eBay signature headers to the HTTP request. Returns a log of pieces (tokens masked).
        /// <paramref name="bodyJson"/> must be the EXACT string that will be sent — not reserialized.
        /// </summary>
        public static IList<string> Sign(HttpRequestMessage request, string bodyJson, string jwe, string privateKeyBase64)
        {
            var components = new List<string>();
            var baseLines = new List<string>();
            var details = new List<string>();

            //Content-Digest of body
            if (bodyJson != null && request.Content != null)
            {
                var bodyHash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(bodyJson)));
                var contentDigest = "sha-256=:" + bodyHash + ":";
                
                request.Content.Headers.TryAddWithoutValidation(EbayDefaults.ApiContentDigestHeader, contentDigest);

                components.Add("\"" + EbayDefaults.ApiContentDigestHeader.ToLowerInvariant() + "\"");
                baseLines.Add("\"" + EbayDefaults.ApiContentDigestHeader.ToLowerInvariant() + "\": " + contentDigest);
                details.Add("Body SHA-256 digest: " + contentDigest);
            }

            components.Add("\"x-ebay-signature-key\"");
            components.Add("\"@method\"");
            components.Add("\"@path\"");
            components.Add("\"@authority\"");

            baseLines.Add("\"x-ebay-signature-key\": " + jwe);
            baseLines.Add("\"@method\": " + request.Method.Method.ToUpperInvariant());
            baseLines.Add("\"@path\": " + request.RequestUri.PathAndQuery);
            baseLines.Add("\"@authority\": " + request.RequestUri.Authority);

            var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);

            //signature-input
            var signatureInputValue = "(" + string.Join(" ", components) + ");created=" + created;
            baseLines.Add("\"@signature-params\": " + signatureInputValue);

            var signatureBase = string.Join("\n", baseLines);

            using var rsa = RSA.Create();
            rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyBase64), out _);
            
            var signatureValue = Convert.ToBase64String(rsa.SignData(
                Encoding.UTF8.GetBytes(signatureBase),
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1));

            request.Headers.TryAddWithoutValidation(EbayDefaults.ApiSignatureKeyHeader, jwe);
            request.Headers.TryAddWithoutValidation(EbayDefaults.ApiSignatureInputHeader, "sig1=" + signatureInputValue);
            request.Headers.TryAddWithoutValidation(EbayDefaults.ApiSignatureHeader, "sig1=:" + signatureValue + ":");

            details.Add("x-ebay-signature-key: " + EbayHttpClient.MaskToken(jwe));
            details.Add("x-ebay-signature-input: " + signatureInputValue);
            details.Add("x-ebay-signature: " + EbayHttpClient.MaskToken(signatureValue) + ":");

            return details;
        }

        /// <summary>
        /// Indicates whether the current signing key is missing or expiring soon.
        /// </summary>
        public static bool NeedsSigningKey(EbayAccount account)
        {
            if (string.IsNullOrWhiteSpace(account.SigningPrivateKey) || string.IsNullOrWhiteSpace(account.SigningKeyJwe))
                return true;

            return account.SigningKeyExpiresOnUtc.HasValue &&
                   account.SigningKeyExpiresOnUtc.Value < DateTime.UtcNow.Add(EbayDefaults.SigningKeyRenewalMargin);
        }

        /// <summary>
        /// Creates a signing key on the eBay side, saves JWE + PEM on the account. Returns an error message or null.
        /// </summary>
        public virtual async Task<string> CreateSigningKeyAsync(EbayAccount account)
        {
            var response = await _ebayHttpClient.CreateSigningKeyAsync(account);
            //the raw response contains private key + JWE; keep it out of the storable log
            response.Body = !string.IsNullOrEmpty(response.Data?.PrivateKey)
                ? $"{{\"signingKeyId\":\"{response.Data.SigningKeyId}\",\"signingKeyCipher\":\"{response.Data.SigningKeyCipher}\",\"expirationTime\":{response.Data.ExpirationTime ?? 0}}}"
                : response.Body;

            if (!response.IsSuccess || string.IsNullOrEmpty(response.Data?.PrivateKey) || string.IsNullOrEmpty(response.Data?.Jwe))
            {
                var error = response.IsSuccess
                    ? "Incomplete signing key (PEM or JWE missing from response)."
                    : response.Error;

                await _logService.LogAsync(account, EbayLogType.Catalog, EbayLogLevel.Error,
                    "Creating signing key: " + error, response.FormatDetails());

                return error;
            }

            account.SigningKeyId = CommonHelper.EnsureMaximumLength(response.Data.SigningKeyId, 100);
            account.SigningKeyJwe = response.Data.Jwe;
            account.SigningPrivateKey = response.Data.PrivateKey;
            account.SigningKeyExpiresOnUtc = response.Data.ExpirationTime.HasValue
                ? DateTimeOffset.FromUnixTimeSeconds(response.Data.ExpirationTime.Value).UtcDateTime
                : null;

            await _accountService.UpdateAccountAsync(account);

            await _logService.LogAsync(account, EbayLogType.Catalog, EbayLogLevel.Information,
                $"Signing key created (ID: {account.SigningKeyId}, valid until {account.SigningKeyExpiresOnUtc:yyyy-MM-dd}).",
                response.FormatDetails());

            return null;
        }

        /// <summary>
        /// Creates (or refreshes) the signing key when signing is enabled and the key is missing or expiring soon.
        /// Returns an error message or null.
        /// </summary>
        public virtual async Task<string> EnsureSigningKeyAsync(EbayAccount account)
        {
            if (!account.SignRequests || !NeedsSigningKey(account))
                return null;

            return await CreateSigningKeyAsync(account);
        }
    }
}
