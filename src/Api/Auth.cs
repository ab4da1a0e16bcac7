/*
 * Plain Newtonsoft.Json data classes for token responses, public keys and account-deletion
 * notifications. Each property is bound to a JSON key through JsonProperty, so the C# name can
 * differ from the wire name, and nullable numbers stay null when their key is missing.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.Ebay.Api;

public class TokenResponse
{
    [JsonProperty("access_token")] public string AccessToken { get; set; }
    /// <summary>
    /// Nullable, so a response without expires_in yields null instead of 0, and callers can tell an
    /// absent value from a zero lifetime.
    /// </summary>
    [JsonProperty("expires_in")] public int? ExpiresIn { get; set; }
    [JsonProperty("refresh_token")] public string RefreshToken { get; set; }
    [JsonProperty("refresh_token_expires_in")] public long? RefreshTokenExpiresIn { get; set; }
    [JsonProperty("token_type")] public string TokenType { get; set; }
}

public class PublicKey
{
    [JsonProperty("key")] public string Key { get; set; }
    [JsonProperty("algorithm")] public string Algorithm { get; set; }
    [JsonProperty("digest")] public string Digest { get; set; }
}

/// <summary>
/// Represents the decoded x-ebay-signature header of a notification
/// </summary>
public class NotificationSignature
{
    [JsonProperty("alg")] public string Algorithm { get; set; }
    [JsonProperty("kid")] public string KeyId { get; set; }
    [JsonProperty("signature")] public string Signature { get; set; }
    [JsonProperty("digest")] public string Digest { get; set; }
}

/// <summary>
/// Root of a nested message: the topic sits under metadata, and the deleted account's username and
/// userId sit two levels down, under notification.data.
/// </summary>
public class AccountDeletionNotification
{
    [JsonProperty("metadata")] public NotificationMetadata Metadata { get; set; }
    [JsonProperty("notification")] public AccountDeletionMessage Notification { get; set; }
}

public class NotificationMetadata
{
    [JsonProperty("topic")] public string Topic { get; set; }
}

public class AccountDeletionMessage
{
    [JsonProperty("notificationId")] public string NotificationId { get; set; }
    [JsonProperty("data")] public AccountDeletionData Data { get; set; }
}

public class AccountDeletionData
{
    [JsonProperty("username")] public string Username { get; set; }
    [JsonProperty("userId")] public string UserId { get; set; }
}
