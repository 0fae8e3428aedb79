/*
 * Checks the trial countdown and licence states in ActivationService, and how
 * UserPermissionService.CreateAllPermissions builds and filters the permission list. The
 * permission test saves licence fields through AppSettingsService and reads them back, so it
 * restores the settings it loaded before it finishes.
 */
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;
using Xunit;

namespace Peltalix.Tests;

public class LicenceAndPermissionTests
{
    private readonly ActivationService _activation = new();

    [Fact]
    public void Trial_CountsDaysFromFirstRunAndExpiresAfterTheTrialLength()
    {
        // Three days into the trial, the remaining days equal TrialDays less 3, and the trial is
        // neither active nor expired.
        var fresh = new AppSettings { FirstRunUtc = DateTime.UtcNow.AddDays(-3) };
        Assert.False(_activation.IsActive(fresh));
        Assert.False(_activation.IsTrialExpired(fresh));
        Assert.Equal(ActivationService.TrialDays - 3, _activation.GetRemainingTrialDays(fresh));

        // One day past the trial length the trial is expired, and the remaining days stop at 0
        // rather than going negative.
        var old = new AppSettings { FirstRunUtc = DateTime.UtcNow.AddDays(-ActivationService.TrialDays - 1) };
        Assert.True(_activation.IsTrialExpired(old));
        Assert.Equal(0, _activation.GetRemainingTrialDays(old));
    }

    [Fact]
    public void Activation_LifetimeHoldsAndTimedLicenceEndsAtItsExpiry()
    {
        var firstRun = DateTime.UtcNow.AddYears(-1);
        // ActivationState 1 stays active without an expiry, and state 2 needs an expiry date in
        // the future. A lapsed timed licence, or IsActivated set without a state, falls back to
        // the year-old trial, which has expired.
        var lifetime = new AppSettings { FirstRunUtc = firstRun, ActivationState = 1 };
        var timed = new AppSettings { FirstRunUtc = firstRun, ActivationState = 2, ActivationExpiryUtc = DateTime.UtcNow.AddDays(5) };
        var lapsed = new AppSettings { FirstRunUtc = firstRun, ActivationState = 2, ActivationExpiryUtc = DateTime.UtcNow.AddDays(-1) };
        var timedWithoutDate = new AppSettings { FirstRunUtc = firstRun, ActivationState = 2 };
        var flaggedOnly = new AppSettings { FirstRunUtc = firstRun, IsActivated = true };

        Assert.True(_activation.IsActive(lifetime));
        Assert.False(_activation.IsTrialExpired(lifetime));
        Assert.True(_activation.IsActive(timed));
        Assert.False(_activation.IsActive(lapsed));
        Assert.True(_activation.IsTrialExpired(lapsed));
        Assert.False(_activation.IsActive(timedWithoutDate));
        Assert.True(_activation.IsTrialExpired(flaggedOnly));
    }

    [Fact]
    public void CreateAllPermissions_GivesEveryActionOfEveryScreen_AndAnActiveLicenceKeepsOnlyItsModules()
    {
        // CreateAllPermissions reads the saved licence, so the test changes it through this
        // service. The finally block writes the original back so other tests see the original
        // settings.
        var settingsService = new AppSettingsService();
        var saved = settingsService.Load();
        try
        {
            // Passing false makes every permission disallowed. Keys take the form
            // module|screen|action.
            var unlicensed = UserPermissionService.CreateAllPermissions(false);
            Assert.All(unlicensed, p => Assert.False(p.IsAllowed));
            Assert.Contains(unlicensed, p => p.Key == "الحسابات|الدليل المحاسبي|حذف");
            Assert.Contains(unlicensed, p => p.Key == "التصنيع|أوامر التصنيع|طباعة");
            Assert.Equal(unlicensed.Count, unlicensed.Select(p => p.Key).Distinct().Count());
            // Each key is unique, and each module and screen pair has exactly five actions.
            Assert.Equal(5 * unlicensed.Select(p => p.Module + "|" + p.Screen).Distinct().Count(), unlicensed.Count);

            var licensed = settingsService.Load();
            licensed.ActivationState = 1;
            // With an active licence, only the screens of the listed modules are kept. Sales
            // invoices, restaurant sales, and the HR and manufacturing modules are dropped.
            licensed.ActivatedModules = ["accounts", "pos"];
            settingsService.Save(licensed);

            var filtered = UserPermissionService.CreateAllPermissions(true);
            Assert.All(filtered, p => Assert.True(p.IsAllowed));
            Assert.Contains(filtered, p => p.Screen == "ميزان المراجعة");
            Assert.Contains(filtered, p => p.Screen == "نقطة البيع");
            Assert.DoesNotContain(filtered, p => p.Screen == "فاتورة المبيعات");
            Assert.DoesNotContain(filtered, p => p.Screen == "مبيعات المطاعم");
            Assert.DoesNotContain(filtered, p => p.Module == "الموارد البشرية");
            Assert.DoesNotContain(filtered, p => p.Module == "التصنيع");

            // State 0 is not an active licence, so no module filter applies and the full list
            // returns.
            licensed.ActivationState = 0;
            settingsService.Save(licensed);
            Assert.Equal(unlicensed.Count, UserPermissionService.CreateAllPermissions(true).Count);
        }
        finally
        {
            settingsService.Save(saved);
        }
    }
}
