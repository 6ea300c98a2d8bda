using System;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using MireBex.Core.Native;

namespace MireBex.Core.Native
{
    /// <summary>
    /// Reads licence and trial state from the native core. Members that call ElletorNative directly
    /// throw when the library is not usable; IsRegistered, GetStatus, ActivateAsync and Reset fall
    /// back instead.
    /// </summary>
    public static class LicenseService
    {
        /// <summary>False when the native library is unavailable or reports no licence.</summary>
        public static bool IsRegistered
        {
            // Any failure, including a library that did not load, counts as unregistered. Any
            // nonzero Licensed value counts as registered.
            get { try { return ElletorNative.Available && ElletorNative.Params().Licensed != 0; } catch (Exception) { return false; } }
        }

        /// <summary>
        /// Unlike IsRegistered, this throws InvalidOperationException when the library is not
        /// usable.
        /// </summary>
        public static string BuyUrl { get { return ElletorNative.BuyUrl(); } }

        /// <summary>Trial state and registration data, read from the native core.</summary>
        public static LicenseStatus GetStatus()
        {
            try
            {
                // With no library, only Message is filled, carrying the load error.
                if (!ElletorNative.Available) return new LicenseStatus { Message = ElletorNative.LoadError };
                var dto = Json.Deserialize<StatusDto>(ElletorNative.StatusJson());
                // An empty or unparseable status yields a status with every field at its default.
                if (dto == null) return new LicenseStatus();
                // A status that omits trial_expired counts as expired; it is overridden below when
                // registered.
                var s = new LicenseStatus
                {
                    Registered = dto.Registered,
                    Email = dto.Email,
                    Code16 = dto.Code16,
                    Message = dto.Message,
                    TrialDaysTotal = dto.TrialDaysTotal,
                    TrialDaysLeft = dto.TrialDaysLeft,
                    TrialExpired = dto.TrialExpired ?? true,
                    TrialTampered = dto.TrialTampered,
                    TrialStarted = dto.TrialStarted,
                };
                DateTimeOffset expiry;
                // An expiry that does not parse, or is missing, leaves ExpiryDate unset rather
                // than failing the call.
                if (DateTimeOffset.TryParse(dto.ExpiryDate ?? "", out expiry)) s.ExpiryDate = expiry.LocalDateTime;
                // trial_first_use is seconds since 1970-01-01 UTC, and 0 means no first use. For
                // example, 86400 becomes 1970-01-02 00:00 UTC, shown in local time.
                if (dto.TrialFirstUse > 0)
                    s.TrialFirstUse = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(dto.TrialFirstUse).ToLocalTime();
                // A registration always clears the expired flag, whatever the trial fields say.
                if (s.Registered) s.TrialExpired = false;
                return s;
            }
            catch (Exception ex)
            {
                // Errors are reported through Message only; the other fields keep their defaults.
                return new LicenseStatus { Message = ex.Message };
            }
        }

        /// <summary>
        /// A registered copy returns before GetStatus is read.
        /// </summary>
        public static bool IsTrialExpired { get { return !IsRegistered && GetStatus().TrialExpired; } }

        /// <summary>Unregistered and past the day it is first used. Nagging starts the next day,
        /// not in the afternoon of the same day.</summary>
        public static bool ShouldNagUnregistered
        {
            get
            {
                // A registered copy never nags.
                if (IsRegistered) return false;
                var s = GetStatus();
                // A tampered trial nags even when the trial is not marked as started.
                if (s.TrialTampered) return true;
                if (!s.TrialStarted || !s.TrialFirstUse.HasValue) return false;
                // Compares calendar days. First use at 15:00 does not nag that evening, but does
                // from midnight on.
                return DateTime.Today > s.TrialFirstUse.Value.Date;
            }
        }

        public static Task<string> ActivateAsync(string name, string email, string key)
        {
            // Runs on the thread pool so the caller is not blocked. Null means success; otherwise
            // the result is the reason or the load error.
            return Task.Run(delegate
            {
                return ElletorNative.Available ? ElletorNative.Activate(name, email, key) : ElletorNative.LoadError;
            });
        }

        /// <summary>Maps an activation error string from the native core to a UI resource key.
        /// Returns null when no specific message applies.</summary>
        public static string ActivationErrorKey(string error)
        {
            if (string.IsNullOrEmpty(error)) return null;
            // Prefixes are matched case-insensitively and the first match wins. A prefix that
            // begins another must sit below the longer one, and "Failed to " catches every message
            // that starts that way.
            foreach (var pair in new[]
            {
                new[] { "Network request failed", "License.ErrNetwork" },
                new[] { "Invalid server response", "License.ErrServer" },
                new[] { "Registration failed", "License.ErrFailed" },
                new[] { "No license data in response", "License.ErrServer" },
                new[] { "Invalid registration code", "License.ErrCode" },
                new[] { "Registration code verification failed", "License.ErrCode" },
                new[] { "License email does not match", "License.ErrEmail" },
                new[] { "License has expired", "License.ErrExpired" },
                new[] { "Software SKU mismatch", "License.ErrProduct" },
                new[] { "Invalid signature", "License.ErrInvalid" },
                new[] { "Invalid public key", "License.ErrInvalid" },
                new[] { "Invalid license", "License.ErrInvalid" },
                new[] { "License verification failed", "License.ErrVerify" },
                new[] { "Failed to ", "License.ErrLocal" },
                new[] { "APPDATA not set", "License.ErrLocal" },
            })
                if (error.StartsWith(pair[0], StringComparison.OrdinalIgnoreCase)) return pair[1];
            // Unknown messages have no key; the caller shows its own text.
            return null;
        }

        public static void Reset()
        {
            // Does nothing without the library, and the native result is discarded.
            if (ElletorNative.Available) ElletorNative.Reset();
        }

        /// <summary>
        /// Member names must match the keys of the native status JSON. trial_expired is nullable so
        /// that a missing key can be told apart from false.
        /// </summary>
        [DataContract]
        private class StatusDto
        {
            [DataMember(Name = "registered")] public bool Registered;
            [DataMember(Name = "email")] public string Email;
            [DataMember(Name = "code16")] public string Code16;
            [DataMember(Name = "expiry_date")] public string ExpiryDate;
            [DataMember(Name = "message")] public string Message;
            [DataMember(Name = "trial_days_total")] public int TrialDaysTotal;
            [DataMember(Name = "trial_days_left")] public int TrialDaysLeft;
            [DataMember(Name = "trial_expired")] public bool? TrialExpired;
            [DataMember(Name = "trial_tampered")] public bool TrialTampered;
            [DataMember(Name = "trial_started")] public bool TrialStarted;
            [DataMember(Name = "trial_first_use")] public long TrialFirstUse;
        }
    }
}
