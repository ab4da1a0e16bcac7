/*
 * JSON shapes for signing keys: CreateSigningKeyRequest carries only the cipher choice, and
 * SigningKey holds the returned key material with its id and times.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.Ebay.Api;

public class BaseResponse
{
    [JsonProperty("warnings")] public List<EbayError> Warnings { get; set; }
}

public class CreateSigningKeyRequest
{
    [JsonProperty("signingKeyCipher")] public string SigningKeyCipher { get; set; }
}

public class SigningKey
{
    [JsonProperty("signingKeyId")] public string SigningKeyId { get; set; }
    [JsonProperty("privateKey")] public string PrivateKey { get; set; }
    [JsonProperty("publicKey")] public string PublicKey { get; set; }
    [JsonProperty("jwe")] public string Jwe { get; set; }
    [JsonProperty("signingKeyCipher")] public string SigningKeyCipher { get; set; }
    /// <summary>
    /// Both times are nullable longs, and their unit is not fixed by this class.
    /// </summary>
    [JsonProperty("creationTime")] public long? CreationTime { get; set; }
    [JsonProperty("expirationTime")] public long? ExpirationTime { get; set; }
}
