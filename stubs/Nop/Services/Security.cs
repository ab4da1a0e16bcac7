// Stand-in for nopCommerce (Nop.Services.Security): permissions (the admin holds every standard one) and encryption.
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace Nop.Services.Security;

public static class StandardPermission
{
    public static class Configuration
    {
        public const string MANAGE_PLUGINS = "Configuration.ManagePlugins";
    }

    /// <summary>System names of the standard permissions.</summary>
    internal static IEnumerable<string> All => typeof(StandardPermission).GetNestedTypes()
        .SelectMany(type => type.GetFields(BindingFlags.Public | BindingFlags.Static))
        .Where(f => f.IsLiteral).Select(f => (string)f.GetRawConstantValue());
}

public interface IPermissionService
{
    /// <summary>True when the permission is a standard one: the signed-in admin holds them all.</summary>
    Task<bool> AuthorizeAsync(string permissionSystemName);
}

public interface IEncryptionService
{
    string EncryptText(string plainText, string encryptionPrivateKey = "");
    string CreateSaltKey(int size);
    string CreatePasswordHash(string password, string saltkey, string passwordFormat = "SHA512");
}

public class PermissionService : IPermissionService
{
    public Task<bool> AuthorizeAsync(string permissionSystemName) => Task.FromResult(StandardPermission.All.Contains(permissionSystemName));
}

public class EncryptionService : IEncryptionService
{
    private readonly string _key;

    public EncryptionService(IConfiguration configuration) => _key = configuration["EncryptionKey"] ?? "nop-stand-in-key";

    /// <summary>AES with a key derived from the private key (the host's EncryptionKey when empty); base64 of IV and cipher text.</summary>
    public string EncryptText(string plainText, string encryptionPrivateKey = "")
    {
        if (string.IsNullOrEmpty(plainText))
            return plainText;
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(string.IsNullOrEmpty(encryptionPrivateKey) ? _key : encryptionPrivateKey));
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
        return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
    }

    public string CreateSaltKey(int size) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(size));

    public string CreatePasswordHash(string password, string saltkey, string passwordFormat = "SHA512") =>
        Convert.ToHexString(CryptographicOperations.HashData(new HashAlgorithmName(passwordFormat?.ToUpperInvariant() ?? "SHA512"),
            Encoding.UTF8.GetBytes(string.Concat(password, saltkey))));
}
