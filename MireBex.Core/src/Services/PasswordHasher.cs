using MireBex.Core.Native;

namespace MireBex.Core.Services;

/// <summary>Parola özeti ve doğrulaması; yerel kütüphane üzerinden, tek noktada.</summary>
public static class PasswordHasher
{
    public static string Hash(string password) => ElletorNative.PasswordHash(password);

    public static bool Verify(string password, string stored)
        => !string.IsNullOrEmpty(stored) && ElletorNative.PasswordVerify(password, stored);
}
