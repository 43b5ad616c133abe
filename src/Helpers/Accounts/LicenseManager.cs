namespace Calsara.Helpers.Accounts;

public sealed record LicenseSession(string Email);

/// <summary>The account: its session from the licence server, sign-out and the profile answers.</summary>
public sealed class LicenseManager(LicenseServer server)
{
    public LicenseSession? Session { get; private set; }

    public event EventHandler? SessionChanged;

    public async Task StartAsync()
    {
        Session = await server.RefreshSessionAsync();
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task SignOutAsync()
    {
        await server.SignOutAsync();
        Session = null;
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Sends the profile answers; false when the account could not take them.</summary>
    public Task<bool> SaveProfileAsync(ProfileAnswer calling, ProfileAnswer crm) => server.SaveProfileAsync(calling, crm);
}
