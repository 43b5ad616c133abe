// Stand-in for the sign-in and licence server, which can't be had here. It always refuses: there
// is never a session, and profile answers are never taken. Nothing in the program is gated on it.
namespace Calsara.Helpers.Accounts;

public sealed class LicenseServer
{
    public Task<LicenseSession?> RefreshSessionAsync() => Task.FromResult<LicenseSession?>(null);

    public Task SignOutAsync() => Task.CompletedTask;

    public Task<bool> SaveProfileAsync(ProfileAnswer calling, ProfileAnswer crm) => Task.FromResult(false);
}
