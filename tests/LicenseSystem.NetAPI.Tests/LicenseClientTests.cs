/*
 * Drives License through checkout, lease renewal, check-in, key change, licence details and log
 * sending, against the LicenseServerFixture server, which refuses every request, and against a
 * loopback port where nothing listens. The server is shared by the whole class through
 * IClassFixture. Each test builds its clients through its own LicenseClientContext, so stored
 * licence text and check-in backups stay in that test's temporary folder. Refusals are expected to
 * surface the server's message and change the licence state. Unreachable-server cases are expected
 * to be transient and to leave stored data alone.
 */
using LicenseSystem.NetAPI.Responses;

namespace LicenseSystem.NetAPI.Tests;

/// <summary>
/// The licence client's jobs, through LicenseLeaseCoordinator, against the licence server
/// stand-in, which refuses everything.
/// </summary>
public sealed class LicenseClientTests : IClassFixture<LicenseServerFixture>, IDisposable
{
    private readonly LicenseServerFixture _server;
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test gets its own context and
    /// storage folder.
    /// </summary>
    private readonly LicenseClientContext _context = new();

    public LicenseClientTests(LicenseServerFixture server)
    {
        _server = server;
    }

    /// <summary>
    /// The context disposes every License it created and then deletes the folder.
    /// </summary>
    public void Dispose() => _context.Dispose();

    [Fact]
    public async Task Checkout_is_refused_with_the_servers_error_surfaced()
    {
        var license = _context.Create(_server.Url);

        var result = await license.CheckoutWithResultAsync();

        Assert.Equal(LicenseCheckoutOutcome.ServerDenied, result.Outcome);
        Assert.Equal("This product key is not valid: no license can be checked out with it.", result.Error.ErrorMessage);
        Assert.Equal(result.Error.ErrorMessage, license.LicenseErrorMessage());
        Assert.Equal(result.Error.ErrorMessage, license.ProductKeyInvalidationMessage);
        Assert.Equal(License.State.Error, license.StateOfLicense);
        Assert.False(license.IsCheckedOut);
        // A refused checkout must leave no licence text in storage.
        Assert.Null(_context.Storage.ReadLicenseText());
    }

    [Fact]
    public async Task Checkout_without_a_product_key_is_an_invalid_request()
    {
        // A whitespace-only key counts as missing: the outcome expected is InvalidRequest, not the
        // server's refusal.
        var license = _context.Create(_server.Url, productKey: " ");

        var result = await license.CheckoutWithResultAsync();

        Assert.Equal(LicenseCheckoutOutcome.InvalidRequest, result.Outcome);
        Assert.Equal("Enter an online product key before checking out a license.", license.LicenseErrorMessage());
    }

    [Fact]
    public async Task Checkout_with_the_server_unreachable_is_a_transient_failure()
    {
        // UnreachableUrl returns a loopback port that was free a moment earlier, so the connection
        // fails instead of being answered.
        var license = _context.Create(LicenseClientContext.UnreachableUrl());

        var result = await license.CheckoutWithResultAsync();

        Assert.Equal(LicenseCheckoutOutcome.TransientFailure, result.Outcome);
        Assert.StartsWith("Could not reach the license server", license.LicenseErrorMessage());
        // A network failure must not mark the product key as invalid.
        Assert.Null(license.ProductKeyInvalidationMessage);
    }

    [Fact]
    public void A_stored_licence_without_the_servers_signature_does_not_pass_the_check()
    {
        // The stored token has this machine's id, the product as audience and a future expiry but
        // no signature, so only the signature check can reject it.
        _context.StoreUnsignedLicence();

        var license = _context.Create(_server.Url);

        Assert.False(license.CheckLicense());
        Assert.Equal(License.State.Invalid, license.StateOfLicense);
        Assert.False(license.IsCheckedOut);
        Assert.False(license.GetPermission<bool>("tTEM"));
        // Once the licence is rejected, permissions read as false and the expiry reads as
        // DateTime.MinValue.
        Assert.Equal(DateTime.MinValue, license.ExpiryTime());
    }

    [Fact]
    public async Task Lease_renewal_refused_removes_the_licence_and_asks_for_reactivation()
    {
        _context.StoreUnsignedLicence();
        var license = _context.Create(_server.Url);
        var reactivationRequired = false;
        license.ReactivationRequired += (_, _) => reactivationRequired = true;

        await license.TryRefreshAsync();

        // A refused renewal removes the stored text and raises ReactivationRequired.
        Assert.True(reactivationRequired);
        Assert.Null(_context.Storage.ReadLicenseText());
        Assert.Equal("This product key is not valid: the license lease cannot be renewed.", license.LicenseErrorMessage());
    }

    [Fact]
    public async Task Lease_renewal_with_the_server_unreachable_keeps_the_licence_offline()
    {
        var text = _context.StoreUnsignedLicence();
        var license = _context.Create(LicenseClientContext.UnreachableUrl());
        var reactivationRequired = false;
        license.ReactivationRequired += (_, _) => reactivationRequired = true;

        await license.TryRefreshAsync();

        Assert.False(reactivationRequired);
        // When the server can't be reached, the stored text stays exactly as it was written.
        Assert.Equal(text, _context.Storage.ReadLicenseText());
    }

    [Fact]
    public async Task Checkin_refused_puts_the_licence_back_from_its_backup()
    {
        var text = _context.StoreUnsignedLicence();
        var license = _context.Create(_server.Url);

        Assert.False(await license.CheckinAsync());
        Assert.False(license.IsCheckedOut);

        // After the refusal the licence text is put back and the backup is cleared.
        Assert.Equal(text, _context.Storage.ReadLicenseText());
        Assert.Null(_context.Storage.ReadCheckInBackup());
        Assert.Equal("This product key is not valid: there is no checked-out license to release.", license.LicenseErrorMessage());
    }

    [Fact]
    public void A_checkin_cut_off_before_the_server_answered_is_undone_at_start()
    {
        // A leftover backup stands for a check-in that was cut off; creating a client is expected
        // to restore the backup's text and delete the backup.
        _context.Storage.WriteCheckInBackup(new LicenseCheckInBackup { LicenseText = "stored licence" });

        var license = _context.Create(_server.Url);

        Assert.Equal("stored licence", _context.Storage.ReadLicenseText());
        Assert.Null(_context.Storage.ReadCheckInBackup());
        // The restored text is not a valid token, so the state becomes Invalid.
        Assert.Equal(License.State.Invalid, license.StateOfLicense);
    }

    [Fact]
    public async Task Exit_checkin_releases_only_with_the_last_instance_and_keeps_the_licence_when_refused()
    {
        var text = _context.StoreUnsignedLicence();
        var first = _context.Create(_server.Url);
        var second = _context.Create(_server.Url);

        // With two live instances, the first is not the last one and must not release the licence.
        Assert.Equal(LicenseExitCheckInResult.NotLastInstance, await first.CheckInWhenLastInstanceAsync());
        Assert.Equal(text, _context.Storage.ReadLicenseText());

        // The first instance exits; a running one would fetch the file again while the check-in
        // has it moved aside, and the refusing server would take it away.
        first.Dispose();

        // After the first instance is disposed, the second is the last one; its check-in is
        // refused and the licence file stays.
        Assert.Equal(LicenseExitCheckInResult.Failed, await second.CheckInWhenLastInstanceAsync());
        Assert.Equal(text, _context.Storage.ReadLicenseText());
    }

    [Fact]
    public async Task Override_without_releasing_removes_the_licence_from_this_computer()
    {
        _context.StoreUnsignedLicence();
        var license = _context.Create(_server.Url);

        // This succeeds even against the refusing server, and the local licence is deleted.
        Assert.True(await license.OverrideWithoutReleasingAsync());

        Assert.Null(_context.Storage.ReadLicenseText());
        Assert.Equal(License.State.CheckedIn, license.StateOfLicense);
    }

    [Fact]
    public async Task Changing_the_key_while_a_licence_is_held_fails_when_the_server_will_not_release_it()
    {
        _context.StoreUnsignedLicence();
        var license = _context.Create(_server.Url);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => license.ChangeProductKeyAsync("OTHER-KEY", skipCheckout: true));

        Assert.Equal("This product key is not valid: there is no checked-out license to release.", error.Message);
        // The failed release leaves the original key in place.
        Assert.Equal("TEST-KEY", license.ProductKey);
    }

    [Fact]
    public async Task License_details_are_refused_with_the_servers_error()
    {
        var license = _context.Create(_server.Url);

        var details = await license.GetLicenseDetailsAsync();

        Assert.False(details.IsSuccess);
        Assert.Equal("This product key is not valid: there are no license details for it.", details.GetError().ErrorMessage);
    }

    [Fact]
    public async Task SendLogAsync_reaches_the_server_which_refuses_the_entry()
    {
        var logger = new ListLogger();
        var license = _context.Create(_server.Url, logger: logger);

        // The refusal shows up both as a false result and as a logged message.
        var sent = await license.SendLogAsync("Startup", "started", new Dictionary<string, string> { ["OS"] = "Linux" });

        Assert.False(sent);
        Assert.Contains(logger.Messages, message => message.Contains("the log entry was not accepted."));
    }
}
