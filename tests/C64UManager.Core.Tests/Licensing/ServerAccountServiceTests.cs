/*
 * Runs ServerAccountService and ServerFeatureService against StandInApp, whose licence server
 * refuses the requests made here, to check what each refusal leaves behind locally. Each test
 * starts either anonymous or with a session seeded by StandInApp.StoredSession. It then inspects
 * the request paths and JSON bodies the server logged. Refusals come back in different forms per
 * method: false, null, an empty list, a status code in LicenseApiException, or an error-code
 * string.
 */
using C64UManager.Core.Licensing;

namespace C64UManager.Core.Tests.Licensing;

public class ServerAccountServiceTests
{
    [Fact]
    public async Task SignIn_RefusedByServer_StaysAnonymousWithFreeBaseline()
    {
        using var app = new StandInApp();
        using var features = new ServerFeatureService(app.Accounts);

        // The email is sent trimmed, together with the device name and the hardware hash. A
        // refused login caches no token and leaves only the free features.
        bool signedIn = await app.Accounts.SignInAsync(" user@example.com ", "secret pw", "Desk");

        Assert.False(signedIn);
        Assert.False(app.Accounts.IsSignedIn);
        Assert.False(app.Accounts.HasAccount);
        Assert.Null(app.Accounts.PaidTier);
        Assert.Equal(NagState.Anonymous, app.Accounts.ComputeNagState());
        Assert.Equal(LicenseFeatures.FreeBaseline.Order(), features.ActiveFeatures.Order());
        Assert.False(features.HasFeature(LicenseFeatures.UnlimitedSession));
        var login = Assert.Single(app.Bodies("/api/auth/login"));
        Assert.Equal("user@example.com", login.GetProperty("email").GetString());
        Assert.Equal("Desk", login.GetProperty("deviceName").GetString());
        Assert.Equal(app.Accounts.CurrentDeviceHash, login.GetProperty("hardwareHash").GetString());
        // 43 Base64Url characters is exactly 32 bytes encoded without padding.
        Assert.Matches("^[A-Za-z0-9_-]{43}$", app.Accounts.CurrentDeviceHash);
        Assert.Null(app.Store.Current.CachedToken);
    }

    [Fact]
    public async Task CreateAccount_RefusedByServer_SurfacesRefusalAndStoresNothing()
    {
        using var app = new StandInApp();

        // The server's 403 status and error code reach the caller through LicenseApiException.
        // Nothing is written, so license.json does not exist afterwards.
        var ex = await Assert.ThrowsAsync<LicenseApiException>(() => app.Accounts.CreateAccountAsync("new@example.com", "pw123456"));

        Assert.Equal(403, ex.StatusCode);
        Assert.Equal("forbidden", ex.ErrorCode);
        Assert.False(app.Accounts.HasAccount);
        Assert.Null(app.Accounts.PendingConfirmToken);
        Assert.False(File.Exists(app.Store.FilePath));
    }

    [Fact]
    public async Task AccountCalls_WithStoredSession_ReachServerAndSignOutClearsSession()
    {
        // With an hour of token life no refresh request is made, and the logged paths below
        // contain none.
        using var app = new StandInApp(StandInApp.StoredSession(TimeSpan.FromHours(1)));
        var accounts = app.Accounts;
        int changes = 0;
        accounts.StateChanged += () => changes++;
        Assert.True(accounts.IsSignedIn);
        Assert.False(accounts.IsEmailConfirmed);

        // A refused /api/me keeps the stored session rather than signing the user out.
        await accounts.RefreshMeAsync();
        Assert.True(accounts.IsSignedIn);

        await accounts.ConfirmEmailAsync();   // no pending token: no call
        // ChangeEmail and ChangePassword surface 401 and resending confirmation surfaces 403.
        // ResetPasswordAsync returns false, while the token-based reset throws.
        Assert.Equal(401, (await Assert.ThrowsAsync<LicenseApiException>(() => accounts.ChangeEmailAsync("other@example.com"))).StatusCode);
        Assert.Equal(401, (await Assert.ThrowsAsync<LicenseApiException>(() => accounts.ChangePasswordAsync("old", "newpass"))).StatusCode);
        Assert.Equal(403, (await Assert.ThrowsAsync<LicenseApiException>(() => accounts.ResendConfirmationEmailAsync())).StatusCode);
        Assert.False(await accounts.ResetPasswordAsync("user@example.com", "unused"));
        await Assert.ThrowsAsync<LicenseApiException>(() => accounts.ResetPasswordWithTokenAsync("reset-token", "newpass"));

        // Sign-out posts the stored ActivationId to logout as the refresh token and clears the
        // cached token and the account. StateChanged fires once in the whole test.
        await accounts.SignOutAsync();

        Assert.False(accounts.IsSignedIn);
        Assert.False(accounts.HasAccount);
        Assert.Null(app.Store.Current.CachedToken);
        Assert.Equal(1, changes);
        Assert.Equal("stored-refresh-token", app.Bodies("/api/auth/logout")[0].GetProperty("refreshToken").GetString());
        // The log holds one request per call above, in call order, and none for ConfirmEmailAsync.
        Assert.Equal(
            ["/api/me", "/api/me/change-email", "/api/me/change-password", "/api/auth/resend-confirm",
             "/api/auth/forgot-password", "/api/auth/reset-password", "/api/auth/logout"],
            app.Paths);
    }

    [Fact]
    public async Task TokenRefresh_RefusedNearExpiry_DropsSessionButKeepsEmail()
    {
        // A token expiring in 30 seconds makes GetAccessTokenAsync attempt a refresh. The refused
        // refresh drops the token, ActivationId and device name but keeps the email, so HasAccount
        // stays true while IsSignedIn turns false.
        using var app = new StandInApp(StandInApp.StoredSession(TimeSpan.FromSeconds(30)));
        using var features = new ServerFeatureService(app.Accounts);
        bool changed = false;
        features.Changed += () => changed = true;

        string? token = await app.Accounts.GetAccessTokenAsync();

        Assert.Null(token);
        Assert.Equal("stored-refresh-token", app.Bodies("/api/auth/refresh")[0].GetProperty("refreshToken").GetString());
        Assert.False(app.Accounts.IsSignedIn);
        Assert.True(app.Accounts.HasAccount);
        Assert.Null(app.Store.Current.ActivationId);
        Assert.Null(app.Store.Current.DeviceName);
        // ServerFeatureService raised Changed and fell back to the free baseline.
        Assert.True(changed);
        Assert.Equal(LicenseFeatures.FreeBaseline.Order(), features.ActiveFeatures.Order());
    }

    [Fact]
    public async Task DeviceSlots_RefusedByServer_ReportFailureAndLeaveStateAlone()
    {
        using var app = new StandInApp(StandInApp.StoredSession(TimeSpan.FromHours(1)));
        var hash = app.Accounts.CurrentDeviceHash;

        // Each device call reports failure in its own form: Failed, null, false and false. The
        // register and rename bodies carry the trimmed name, and the stored device name is left
        // unchanged.
        Assert.Equal(DeviceRegisterOutcome.Failed, await app.Accounts.RegisterThisDeviceAsync("Laptop"));
        Assert.Null(await app.Accounts.GetDevicesAsync());
        Assert.False(await app.Accounts.RenameDeviceAsync(hash, " Laptop "));
        Assert.False(await app.Accounts.ReleaseDeviceAsync(hash));

        var register = app.Bodies("/api/me/devices")[0];
        Assert.Equal(hash, register.GetProperty("hardwareHash").GetString());
        Assert.Equal("Laptop", register.GetProperty("deviceName").GetString());
        Assert.Equal("Laptop", app.Bodies("/api/me/slots/" + hash)[0].GetProperty("deviceName").GetString());
        Assert.Equal("Desk", app.Store.Current.DeviceName);
        Assert.True(app.Accounts.IsSignedIn);

        // Without a session, registration returns NoSession and sends no request.
        using var anonymous = new StandInApp();
        Assert.Equal(DeviceRegisterOutcome.NoSession, await anonymous.Accounts.RegisterThisDeviceAsync());
        Assert.Empty(anonymous.Paths);
    }

    [Fact]
    public async Task Commerce_RefusedByServer_GivesNoUrlNoOptionsAndTheServersCode()
    {
        using var app = new StandInApp(StandInApp.StoredSession(TimeSpan.FromHours(1)));

        // Checkout sends the tier as lower-case text. Redeem returns the server's error code, or
        // offline when there is no session, in which case nothing is sent.
        Assert.Null(await app.Accounts.CreateCheckoutUrlAsync(LicenseTiers.Standard));
        Assert.Null(await app.Accounts.GetUpgradeOptionsAsync());
        Assert.Empty(await app.Accounts.GetMyVouchersAsync());
        Assert.Equal("unauthorized", await app.Accounts.RedeemCodeAsync("CODE-1"));
        Assert.Equal("standard", app.Bodies("/api/me/checkout")[0].GetProperty("tier").GetString());
        Assert.Equal("CODE-1", app.Bodies("/api/me/voucher/redeem")[0].GetProperty("code").GetString());
        Assert.Null(app.Accounts.PaidTier);

        using var anonymous = new StandInApp();
        Assert.Equal("offline", await anonymous.Accounts.RedeemCodeAsync("CODE-1"));
        Assert.Empty(anonymous.Paths);
    }
}
