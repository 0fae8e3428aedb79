using System;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services
{
    /// <summary>
    /// Reads the licence state kept in AppSettings: ActivationState 1 is a lifetime licence, 2 a
    /// licence that holds until ActivationExpiryUtc; anything else runs as a trial counted from
    /// FirstRunUtc.
    /// </summary>
    public sealed class ActivationService
    {
        public const int TrialDays = 14;

        public bool IsActive(AppSettings settings)
        {
            return settings.ActivationState switch
            {
                1 => true,
                2 => settings.ActivationExpiryUtc.HasValue && DateTime.UtcNow < settings.ActivationExpiryUtc.Value,
                _ => false
            };
        }

        public bool IsTrialExpired(AppSettings settings)
        {
            return !IsActive(settings) && DateTime.UtcNow >= settings.FirstRunUtc.AddDays(TrialDays);
        }

        /// <summary>
        /// Whole days left, rounded up, so a trial with a few hours left still shows one day.
        /// </summary>
        public int GetRemainingTrialDays(AppSettings settings)
        {
            var remaining = settings.FirstRunUtc.AddDays(TrialDays) - DateTime.UtcNow;
            return remaining <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(remaining.TotalDays);
        }
    }
}
