using System;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using MireBex.Core.Services;

namespace MireBex.Core.Native
{
    /// <summary>
    /// Point-of-sale license status, as reported by the native engine. Field
    /// names match the JSON the &lt;c>elletor_license_status&lt;/c&gt; export returns.
    /// </summary>
    public class LicenseStatus
    {
        /// <summary>Whether the installation is fully registered.</summary>
        public bool Registered { get; set; }
        /// <summary>The email address the licence was issued to.</summary>
        public string Email { get; set; }
        /// <summary>The formatted registration code.</summary>
        public string Code16 { get; set; }
        /// <summary>When the registration lapses, if it is time-limited.</summary>
        public DateTime? ExpiryDate { get; set; }
        /// <summary>Why the licence is not valid, if it is not.</summary>
        public string Message { get; set; }
        /// <summary>Length of the trial, in days.</summary>
        public int TrialDaysTotal { get; set; }
        /// <summary>Days of the trial left (0 when expired).</summary>
        public int TrialDaysLeft { get; set; }
        /// <summary>True once the trial has run out.</summary>
        public bool TrialExpired { get; set; } = true;
        /// <summary>True when the engine has detected that the trial timer was rolled back.</summary>
        public bool TrialTampered { get; set; }
        /// <summary>True once the trial has started ticking.</summary>
        public bool TrialStarted { get; set; }
        /// <summary>When the trial first started running.</summary>
        public DateTime? TrialFirstUse { get; set; }
    }

    /// <summary>
    /// Point-of-sale licensing - a thin bridge to the native engine
    /// (<c>elletor_*</c> exports). The engine owns the trial timer and the
    /// registration code; this class reads and drives that state, and nothing
    /// else - it holds no licensing logic of its own.
    /// </summary>
    public static class LicenseService
    {
        /// <summary>Whether the full version is registered.</summary>
        public static bool IsRegistered
        {
            get
            {
                try
                {
                    // Any exception from the engine, including a failed load, counts as not
                    // registered instead of escaping the property.
                    return ElletorNative.Available && ElletorNative.Params().Licensed != 0;
                }
                catch (Exception) { return false; }
            }
        }

        /// <summary>Where to send the user to buy the software, as reported by the engine.</summary>
        public static string BuyUrl
        {
            // Unlike the other members this does not check Available first, so an engine that
            // failed to load surfaces here as an exception.
            get { return ElletorNative.BuyUrl(); }
        }

        /// <summary>Parses the JSON returned by <c>elletor_license_status</c> into a <see cref="LicenseStatus"/>.</summary>
        public static LicenseStatus GetStatus()
        {
            try
            {
                // With no engine loaded the caller still gets a status: unregistered, trial
                // expired by default, and the load error as the message.
                if (!ElletorNative.Available) return new LicenseStatus { Message = ElletorNative.LoadError };
                var dto = Json.Deserialize<StatusDto>(ElletorNative.StatusJson());
                // A null body yields the defaults, which means TrialExpired stays true.
                if (dto == null) return new LicenseStatus();
                var status = new LicenseStatus
                {
                    Registered = dto.Registered,
                    Email = dto.Email,
                    Code16 = dto.Code16,
                    Message = dto.Message,
                    TrialDaysTotal = dto.TrialDaysTotal,
                    TrialDaysLeft = dto.TrialDaysLeft,
                    TrialExpired = dto.TrialExpired ?? true,
                    TrialTampered = dto.TrialTampered,
                    TrialStarted = dto.TrialStarted
                };
                // A missing expiry becomes an empty string, which fails the parse and leaves
                // ExpiryDate null; an offset in the string is honoured before converting to local
                // time.
                if (DateTimeOffset.TryParse(dto.ExpiryDate ?? "", out var exp))
                    status.ExpiryDate = exp.LocalDateTime;
                // The engine reports first use as Unix seconds; 0 (or an absent field) means no
                // first use is recorded. For example, 86400 is 2 January 1970 UTC, shown in local
                // time.
                if (dto.TrialFirstUse > 0)
                    status.TrialFirstUse = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                        .AddSeconds(dto.TrialFirstUse).ToLocalTime();
                // A registered installation is never reported as an expired trial, whatever the
                // engine says about the timer.
                if (status.Registered) status.TrialExpired = false;
                return status;
            }
            catch (Exception ex)
            {
                // Failures come back as a status with the exception message and the default
                // TrialExpired of true, so a broken engine reads as an expired trial.
                return new LicenseStatus { Message = ex.Message };
            }
        }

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
            /// <summary>
            /// Nullable so that a missing field can be told apart from false; GetStatus treats a
            /// missing value as expired.
            /// </summary>
            [DataMember(Name = "trial_expired")] public bool? TrialExpired;
            [DataMember(Name = "trial_tampered")] public bool TrialTampered;
            [DataMember(Name = "trial_started")] public bool TrialStarted;
            [DataMember(Name = "trial_first_use")] public long TrialFirstUse;
        }

        /// <summary>True when the trial has run out and no registration is found.</summary>
        public static bool IsTrialExpired
        {
            // GetStatus already clears TrialExpired when registered; the IsRegistered check here
            // short-circuits and skips the JSON round trip.
            get { return !IsRegistered && GetStatus().TrialExpired; }
        }

        /// <summary>True when the trial has run past day ONE -- or the timer was tampered with (treated as a spent trial).</summary>
        public static bool ShouldNagUnregistered
        {
            get
            {
                // Each of these properties calls the engine again, so IsRegistered and GetStatus
                // can disagree if the state changes in between.
                if (IsRegistered) return false;
                var s = GetStatus();
                if (s.TrialTampered) return true;
                // A trial that has not started, or has no first-use time, is never nagged unless
                // it was tampered with.
                if (!s.TrialStarted || !s.TrialFirstUse.HasValue) return false;
                // The comparison is by calendar day in local time: first use at 23:59 nags from
                // 00:00 the next day.
                return DateTime.Today > s.TrialFirstUse.Value.Date;
            }
        }

        /// <summary>
        /// Registers the installation through the engine, off the calling thread.
        /// Returns the engine's result, or the load error when the engine is not
        /// available.
        /// </summary>
        public static Task<string> ActivateAsync(string name, string email, string key)
        {
            // Task.Run keeps the native call, which may make a network request, off the UI thread.
            return Task.Run(() => ElletorNative.Available ? ElletorNative.Activate(name, email, key) : ElletorNative.LoadError);
        }

        /// <summary>
        /// Maps an English activation error from the engine to a localisation key.
        /// Matched on the prefix, because the engine's messages can carry a trailing
        /// detail -- "Invalid signature: badly formed hexadecimal UUID string", for
        /// instance -- that cannot be translated or matched exactly.
        /// </summary>
        public static string ActivationErrorKey(string error)
        {
            // Null or empty input maps to no key, the same as an unrecognised message.
            if (string.IsNullOrEmpty(error)) return null;
            // The first matching prefix wins, so an entry must come before any shorter prefix that
            // would also match it. "Failed to " keeps its trailing space so that it matches only
            // that phrasing.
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
            // The caller must fall back to showing the raw engine text when no prefix matches.
            return null;
        }

        /// <summary>Resets the licensing state held by the engine.</summary>
        public static void Reset()
        {
            // With no engine loaded, this does nothing at all.
            if (ElletorNative.Available) ElletorNative.Reset();
        }
    }

    /// <summary>Thrown when an operation that requires a registered licence is attempted on an expired trial.</summary>
    public class LicenseRequiredException : BusinessException
    {
        /// <summary>Creates the exception.</summary>
        public LicenseRequiredException() : base("Error.LicenseRequired") { }
    }
}
