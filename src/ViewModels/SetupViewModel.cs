/*
 * Runs a four-step guide whose steps unlock in order: a step is enabled once the one before it is
 * done or skipped. Next checks and saves the current step, and Later records a skip. Both end in
 * Advance, which recomputes which steps are enabled and then shows the following step. Apart from
 * the constructor, Show is the only place that changes the current step. It clears any message and
 * raises a change for every property, so all the step flags refresh together. A failed save or a
 * refused profile stores a message key, and Message translates it each time it is read.
 */
using Calsara.Helpers;
using Calsara.Helpers.Accounts;
using Calsara.Localization;

namespace Calsara.ViewModels;

/// <summary>The setup guide: profile, devices, shortcut permission and the test call.</summary>
public sealed class SetupViewModel : ViewModelBase
{
    /// <summary>
    /// Steps left with Later. A skipped step counts like a done one when the next step's enablement
    /// is computed, and nothing removes it from this set.
    /// </summary>
    private readonly HashSet<SetupStepItem> skipped = [];
    private SetupStepItem current;
    /// <summary>
    /// Holds a localization key rather than text, so Message shows the right language after a
    /// switch.
    /// </summary>
    private string? messageKey;
    private string? outputDevice, previewDevice;

    public SetupViewModel(ShortcutPermission? permission = null)
    {
        Permission = permission ?? new ShortcutPermission();
        Calling = new ProfileChoiceViewModel(ProfileCatalog.Calling);
        Crm = new ProfileChoiceViewModel(ProfileCatalog.Crm, offersNone: true);
        Devices = SoundEngine.GetOutputDevices();
        // Keeps the saved device only if it is still in the current list. A saved name that is no
        // longer listed becomes null, which leaves nothing selected.
        outputDevice = Devices.FirstOrDefault(device => device == ConfigManager.Config.OutputDeviceName);
        previewDevice = Devices.FirstOrDefault(device => device == ConfigManager.Config.PreviewOutputDeviceName);
        // Enablement is computed before anything is shown. Step 0 is always enabled, and any later
        // step is enabled only if its predecessor is already marked done.
        current = Steps[0];
        UpdateEnabled();
        FollowLanguage();
    }

    /// <summary>
    /// Nav must equal each item's position in this array, because the step flags, Back and Advance
    /// all index Steps with current.Nav.
    /// </summary>
    public SetupStepItem[] Steps { get; } =
    [
        new(0, "1", "SetupNavProfile"), new(1, "2", "SetupNavDevices"),
        new(2, "3", "SetupNavShortcuts"), new(3, "4", "SetupNavTest"),
    ];

    public ProfileChoiceViewModel Calling { get; }
    public ProfileChoiceViewModel Crm { get; }
    public ShortcutPermission Permission { get; }
    public IReadOnlyList<string> Devices { get; }
    public string? OutputDevice { get => outputDevice; set { outputDevice = value; OnPropertyChanged(); } }
    public string? PreviewDevice { get => previewDevice; set { previewDevice = value; OnPropertyChanged(); } }
    public string? Message => messageKey is { } key ? Localizer.Instance[key] : null;

    public SetupStepItem? Current
    {
        get => current;
        // A null value, such as a cleared list selection, is ignored. Every other value goes
        // through GoTo, so a disabled step is refused here too.
        set { if (value is not null) GoTo(value); }
    }

    public bool IsProfileStep => current.Nav == 0;
    public bool IsDevicesStep => current.Nav == 1;
    public bool IsShortcutsStep => current.Nav == 2;
    public bool IsTestStep => current.Nav == 3;
    public bool CanGoBack => current.Nav > 0;
    public bool ShowNext => !IsTestStep;

    /// <summary>Moves to an enabled step; a disabled one is refused.</summary>
    public void GoTo(SetupStepItem step)
    {
        // When a disabled step is refused, raising Current makes a bound list go back to the step
        // that is still shown.
        if (step.IsEnabled) Show(step);
        else OnPropertyChanged(nameof(Current));
    }

    /// <summary>Opens the test-call step, as the call-test reminder asks.</summary>
    public void ShowCallTest() => Show(Steps[^1]);

    private void Show(SetupStepItem step)
    {
        current = step;
        messageKey = null;
        // The permission is polled every time the shortcuts step is entered, both from Next and
        // from Back.
        if (IsShortcutsStep) Permission.Poll();
        // An empty property name means every property may have changed, which refreshes all the
        // Is…Step flags, CanGoBack and Message.
        OnPropertyChanged(string.Empty);
    }

    public void Back()
    {
        if (CanGoBack) Show(Steps[current.Nav - 1]);
    }

    public async Task Next()
    {
        if (IsProfileStep)
        {
            // The non-short-circuit & runs both validations, so both choices show their own errors
            // even when the first one fails.
            bool valid = Calling.Validate() & Crm.Validate();
            if (!valid) return;
            // A refused save keeps the guide on the profile step and shows the ProfileUnavailable
            // message.
            if (!await Locator.Current.GetService<LicenseManager>()!.SaveProfileAsync(Calling.Answer!, Crm.Answer!))
            {
                messageKey = "ProfileUnavailable";
                OnPropertyChanged(nameof(Message));
                return;
            }
        }
        else if (IsDevicesStep && !Save(config =>
                 {
                     // A null selection is stored as an empty string.
                     config.OutputDeviceName = OutputDevice ?? "";
                     config.PreviewOutputDeviceName = PreviewDevice ?? "";
                 }))
            return;
        // This is reached after a successful profile or devices save. On any other step it is
        // reached with no check at all.
        Complete();
    }

    /// <summary>Skips this step for now; the next one opens.</summary>
    public void Later()
    {
        // Because skipped is a set, skipping the same step twice has no extra effect.
        skipped.Add(current);
        Advance();
    }

    public void GrantPermission() => Permission.Grant();

    /// <summary>The other person heard the clip: the pending test is done.</summary>
    public void ConfirmTest()
    {
        // The test step is marked done only if the cleared pending flag was saved.
        if (Save(config => config.CallTestPending = false)) Complete();
    }

    private bool Save(Action<Models.Config> edit)
    {
        if (TryEditConfig(edit))
            return true;
        // On failure the guide stays on the current step and shows the SaveFailed text.
        messageKey = "SaveFailed";
        OnPropertyChanged(nameof(Message));
        return false;
    }

    private void Complete()
    {
        // The step is marked done before Advance so that UpdateEnabled sees it and unlocks the
        // next step.
        current.IsDone = true;
        Advance();
    }

    private void Advance()
    {
        UpdateEnabled();
        // On the last step (Nav 3, and 3 < 3 is false) there is no next step. The last step stays
        // shown and all properties are refreshed.
        if (current.Nav < Steps.Length - 1) Show(Steps[current.Nav + 1]);
        else OnPropertyChanged(string.Empty);
    }

    /// <summary>A step is enabled once the one before it is done or skipped.</summary>
    private void UpdateEnabled()
    {
        // The whole array is recomputed each time. For example, after Later on step 1, step 2
        // becomes enabled even though step 1 is not done.
        for (int i = 0; i < Steps.Length; i++)
            Steps[i].IsEnabled = i == 0 || Steps[i - 1].IsDone || skipped.Contains(Steps[i - 1]);
    }

    public override void Dispose()
    {
        Calling.Dispose();
        Crm.Dispose();
        foreach (var step in Steps) step.Dispose();
        base.Dispose();
    }
}
