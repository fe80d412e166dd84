/*
 * Exercises the local licensing path: AccountState date maths, LocalAccountService accounts kept
 * in license.json, PasswordHasher, the LicenseSettingsService file store, the signed-token
 * validators and server date handling. Each test gets its own temp folder, which Dispose deletes.
 * OpenStoreAsync opens a fresh store over that folder, so a second open reads back what the first
 * one saved. Now is a fixed UTC instant, which keeps the day counts exact.
 */
using System.Text;
using System.Text.Json;
using C64UManager.Core.Licensing;
using C64UManager.Core.Settings;

namespace C64UManager.Core.Tests.Licensing;

public class LocalLicensingTests : IDisposable
{
    private static readonly DateTime Now = new(2025, 6, 15, 12, 0, 0, DateTimeKind.Utc);
    private readonly string _dir = Directory.CreateTempSubdirectory("c64u-lic-").FullName;

    private async Task<LicenseSettingsService> OpenStoreAsync()
    {
        // The store is built from a SettingsService path, and the file test shows it writes
        // license.json into that same folder.
        var store = new LicenseSettingsService(new SettingsService(Path.Combine(_dir, "settings.json")));
        await store.LoadAsync();
        return store;
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The trial length is 14 days in every row. A trial started 10.5 days ago is active and one
    /// started 14 days ago has expired. A tier gives Paid, a missing trial date stays Anonymous,
    /// and signed out is Anonymous whatever the dates.
    /// </summary>
    [Theory]
    [InlineData(false, null, 1.0, NagState.Anonymous)]
    [InlineData(true, "standard", 30.0, NagState.Paid)]
    [InlineData(true, null, null, NagState.Anonymous)]
    [InlineData(true, null, 10.5, NagState.TrialActive)]
    [InlineData(true, null, 14.0, NagState.TrialExpired)]
    public void ComputeNagState_FollowsSignInTierAndTrialDates(bool signedIn, string? tier, double? trialDaysAgo, NagState expected)
    {
        var state = new AccountState(signedIn, tier, trialDaysAgo is { } d ? Now.AddDays(-d) : null, 14, null);

        Assert.Equal(expected, state.ComputeNagState(Now));
    }

    [Fact]
    public void TrialAndPaidDays_RoundDownAndBoundTheRenewalWindow()
    {
        // 14 minus 10.5 leaves 3.5 days, which is reported as 4. A trial that has run over gives
        // 0, not a negative count.
        Assert.Equal(4, new AccountState(true, null, Now.AddDays(-10.5), 14, null).TrialDaysRemaining(Now));
        Assert.Equal(0, new AccountState(true, null, Now.AddDays(-20), 14, null).TrialDaysRemaining(Now));

        // An expiry 14.5 days out gives 14 days remaining. The renewal window holds at that point
        // but not a day earlier, when 15.5 days remain. A lapsed expiry reads -1 days and is
        // outside the window.
        var entry = new AccountState(true, "entry", null, 14, Now.AddDays(14.5));
        Assert.Equal(14, entry.PaidDaysRemaining(Now));
        Assert.True(entry.IsInRenewalWindow(Now));
        Assert.False(entry.IsInRenewalWindow(Now.AddDays(-1)));
        Assert.Equal(-1, entry.PaidDaysRemaining(Now.AddDays(15)));
        Assert.False(entry.IsInRenewalWindow(Now.AddDays(15)));

        // The pro tier reports no PaidExpiresAt even though an expiry is passed in, so it has no
        // days remaining and no renewal window.
        var pro = new AccountState(true, "pro", null, 14, Now.AddDays(3));
        Assert.Null(pro.PaidExpiresAt);
        Assert.Null(pro.PaidDaysRemaining(Now));
        Assert.False(pro.IsInRenewalWindow(Now));
    }

    [Fact]
    public async Task LocalAccount_CreatedInLicenseJson_SignsInOnlyWithTheRightPassword()
    {
        // Creation trims the email but needs confirmation before IsSignedIn turns true. A second
        // creation throws while the first account exists.
        var accounts = new LocalAccountService(await OpenStoreAsync());
        using var features = new LocalFeatureService(accounts);
        await accounts.CreateAccountAsync(" me@example.com ", "right-pw");
        Assert.False(accounts.IsSignedIn);   // not confirmed yet
        await Assert.ThrowsAsync<InvalidOperationException>(() => accounts.CreateAccountAsync("me@example.com", "other-pw"));

        // A second service over a freshly loaded store sees the account, so it was persisted.
        // Sign-in matches the email regardless of case and needs the right password. The file does
        // not contain the plain password.
        var reopened = new LocalAccountService(await OpenStoreAsync());
        Assert.True(reopened.HasAccount);
        Assert.Equal("me@example.com", reopened.Email);
        Assert.True(await reopened.SignInAsync("ME@example.com", "right-pw"));
        Assert.False(await reopened.SignInAsync("me@example.com", "wrong-pw"));
        Assert.False(await reopened.SignInAsync("someone@example.com", "right-pw"));
        Assert.DoesNotContain("right-pw", await File.ReadAllTextAsync(Path.Combine(_dir, "license.json")));

        // Confirmation alone leaves the nag state Anonymous with only the free features. Starting
        // a trial gives 14 days, TrialActive and UnlimitedSession, but not CloudSyncSettings.
        await accounts.ConfirmEmailAsync();
        Assert.True(accounts.IsEmailConfirmed);
        Assert.Equal(NagState.Anonymous, accounts.ComputeNagState());
        Assert.False(features.HasFeature(LicenseFeatures.UnlimitedSession));

        await accounts.StartTrialAsync();
        Assert.Equal(14, accounts.TrialDaysRemaining);
        Assert.Equal(NagState.TrialActive, accounts.ComputeNagState());
        Assert.True(features.HasFeature(LicenseFeatures.UnlimitedSession));
        Assert.False(features.HasFeature(LicenseFeatures.CloudSyncSettings));

        // After a change the old password is refused for a further change, and sign-in succeeds
        // with the new one.
        Assert.True(await accounts.ChangePasswordAsync("right-pw", "newer-pw"));
        Assert.False(await accounts.ChangePasswordAsync("right-pw", "third-pw"));
        Assert.True(await accounts.SignInAsync("me@example.com", "newer-pw"));

        // Sign-out removes the local account and trial and leaves exactly the free baseline
        // features. Order makes the comparison ignore sequence.
        await accounts.SignOutAsync();
        Assert.False(accounts.HasAccount);
        Assert.Equal(0, accounts.TrialDaysRemaining);
        Assert.Equal(LicenseFeatures.FreeBaseline.Order(), features.ActiveFeatures.Order());
    }

    [Fact]
    public void PasswordHasher_RejectsMalformedStoredHash()
    {
        // Verify takes the salt and hash as Base64 strings. A hash that is not Base64, and a
        // well-formed hash of the wrong bytes, both give false rather than throwing.
        var hash = PasswordHasher.Hash("pw-123");

        Assert.True(PasswordHasher.Verify("pw-123", hash.SaltBase64, hash.HashBase64));
        Assert.False(PasswordHasher.Verify("pw-123", hash.SaltBase64, "not base64!"));
        Assert.False(PasswordHasher.Verify("pw-123", hash.SaltBase64, Convert.ToBase64String(new byte[16])));
    }

    [Fact]
    public async Task LicenseFile_SavedBothWays_LoadsBackAndResetsWhenCorrupt()
    {
        // Save and SaveAsync both write license.json beside settings.json, and a fresh store reads
        // the values back with camel-case property names. Unreadable JSON loads as defaults,
        // including a 14-day trial length.
        var store = await OpenStoreAsync();
        store.Current.Email = "me@example.com";
        store.Current.TrialStartedUtc = Now;
        store.Save();
        Assert.Equal(Path.Combine(_dir, "license.json"), store.FilePath);
        Assert.Equal(Now, (await OpenStoreAsync()).Current.TrialStartedUtc);

        store.Current.DeviceName = "Desk";
        await store.SaveAsync();
        var loaded = await OpenStoreAsync();
        Assert.Equal(("me@example.com", "Desk"), (loaded.Current.Email, loaded.Current.DeviceName));
        Assert.Contains("\"trialStartedUtc\"", await File.ReadAllTextAsync(store.FilePath));

        await File.WriteAllTextAsync(store.FilePath, "{ not json");
        var reset = await OpenStoreAsync();
        Assert.Null(reset.Current.Email);
        Assert.Equal(14, reset.Current.TrialDurationDays);
    }

    [Fact]
    public void SignedTokens_WithForgedSignature_AreRejected()
    {
        // No signing key exists here, so every well-formed token carries a forged signature.
        string hw = new MachineFingerprintComputer().Compute().Hash;
        // The lease claims carry this machine's fingerprint and run thirty days ahead, so they are
        // current and match the hardware hash passed to Validate, yet Validate still returns null.
        long future = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds();
        string lease = Token(new OfflineLeaseClaims("user-1", "me@example.com", "pro", ["unlimited_session"], hw,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds(), future));
        string policy = Token(new BuildPolicyClaims(ReleaseChannel.Beta, "2099-01-01", 1));

        Assert.Null(OfflineLeaseValidator.Validate(lease, hw));
        Assert.Null(BuildPolicyValidator.Validate(policy, ReleaseChannel.Beta));
    }

    /// <summary>
    /// Builds a token from the claims serialised as JSON and Base64Url-encoded, then a dot, then
    /// 256 zero bytes in Base64Url as the signature.
    /// </summary>
    private static string Token<T>(T claims)
        => OfflineLeaseFormat.ToBase64Url(JsonSerializer.SerializeToUtf8Bytes(claims, OfflineLeaseFormat.JsonOpts))
           + "." + OfflineLeaseFormat.ToBase64Url(new byte[256]);

    [Fact]
    public void ServerDates_ReadAsUtcAndNullAsNull()
    {
        // A timestamp with a +02:00 offset is converted to UTC, so it reads two hours earlier and
        // is marked DateTimeKind.Utc. Null dates stay null and serialise back as null, and the UTC
        // value is written in round-trip form with a Z suffix.
        var voucher = JsonSerializer.Deserialize<MyVoucher>(
            """{"code":"C","grantsTier":"entry","durationMonths":null,"status":"claimed","redeemByUtc":"2025-03-01T12:00:00+02:00","claimedAt":null,"promoKey":null}""")!;

        Assert.Equal(new DateTime(2025, 3, 1, 10, 0, 0, DateTimeKind.Utc), voucher.RedeemByUtc);
        Assert.Equal(DateTimeKind.Utc, voucher.RedeemByUtc!.Value.Kind);
        Assert.Null(voucher.ClaimedAt);
        string json = JsonSerializer.Serialize(voucher);
        Assert.Contains("\"redeemByUtc\":\"2025-03-01T10:00:00.0000000Z\"", json);
        Assert.Contains("\"claimedAt\":null", json);
    }
}
