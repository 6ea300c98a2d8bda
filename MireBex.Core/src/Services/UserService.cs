using System.Collections.Generic;
using System.Linq;
using Dapper;
using MireBex.Core.Data;
using MireBex.Core.Models;

namespace MireBex.Core.Services;

/// <summary>Accounts: saving, sign-in by password or PIN.</summary>
public class UserService
{
    private readonly Database _db;

    public UserService(Database db) => _db = db;

    public List<User> GetAll() => _db.Run(cn => Crud.All<User>(cn, "Username"));

    /// <summary>Inserts or updates by Id; a given password replaces the stored hash.</summary>
    public void Save(User user, string password = null)
    {
        user.Username = (user.Username ?? "").Trim();
        if (!string.IsNullOrEmpty(password))
            user.PasswordHash = PasswordHasher.Hash(password);
        _db.InTransaction((cn, tx) =>
        {
            // Names compare without case, as the unique index does.
            if (cn.ExecuteScalar<long>("SELECT COUNT(*) FROM users WHERE LOWER(Username) = LOWER(@Username) AND Id <> @Id", user, tx) > 0)
                throw new BusinessException("Error.UsernameExists", user.Username);
            if (Crud.Get<User>(cn, user.Id, tx) == null)
                Crud.Insert(cn, user, tx);
            else
                Crud.Update(cn, user, tx);
        });
    }

    /// <summary>The active user with this name and password, or null.</summary>
    public User Authenticate(string username, string password)
    {
        var user = _db.Run(cn => cn.QueryFirstOrDefault<User>(
            "SELECT * FROM users WHERE LOWER(Username) = LOWER(@username) AND Active = @t",
            new { username = (username ?? "").Trim(), t = true }));
        return user != null && PasswordHasher.Verify(password, user.PasswordHash) ? SignedIn(user) : null;
    }

    /// <summary>The active user whose PIN this is, or null.</summary>
    public User AuthenticatePin(string pin)
    {
        var user = ActiveWithPin().FirstOrDefault(u => PasswordHasher.Verify(pin, u.PinHash));
        return user == null ? null : SignedIn(user);
    }

    /// <summary>4 to 6 digits.</summary>
    public static bool IsValidPin(string pin) => pin != null && pin.Length >= 4 && pin.Length <= 6 && pin.All(c => c >= '0' && c <= '9');

    /// <summary>Null clears the PIN; a PIN another active user holds is refused, since a PIN alone
    /// tells who signs in.</summary>
    public void SetPin(string userId, string pin)
    {
        if (pin != null && ActiveWithPin().Any(u => u.Id != userId && PasswordHasher.Verify(pin, u.PinHash)))
            throw new BusinessException("Error.PinExists");
        var hash = pin == null ? null : PasswordHasher.Hash(pin);
        _db.Run(cn => cn.Execute("UPDATE users SET PinHash = @hash WHERE Id = @userId", new { hash, userId }));
    }

    public void Delete(string userId) => _db.Run(cn => Crud.Delete<User>(cn, userId));

    private List<User> ActiveWithPin() => _db.Run(cn => cn.Query<User>(
        "SELECT * FROM users WHERE Active = @t AND PinHash IS NOT NULL", new { t = true }).AsList());

    private User SignedIn(User user)
    {
        user.LastLoginAt = Clock.Now;
        _db.Run(cn => cn.Execute("UPDATE users SET LastLoginAt = @LastLoginAt WHERE Id = @Id", user));
        return user;
    }
}
