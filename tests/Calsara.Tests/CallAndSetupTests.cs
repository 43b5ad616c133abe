/*
 * Tests for the call-audio state on the main window, the profile choice catalogue, and the order
 * of the setup wizard's steps. Each test starts from FreshStorage and builds its view models
 * directly. Settings change through EditConfig, and the tests expect the view models to show those
 * edits with no refresh call in between. The setup test runs the wizard's Next, Later and
 * test-confirmation actions in the order a user would, so each assertion depends on the step state
 * the previous one left behind.
 */
using Avalonia.Headless.XUnit;
using Calsara.Helpers;
using Calsara.Helpers.Accounts;
using Calsara.Localization;
using Calsara.ViewModels;
using static Calsara.Tests.TestSupport;

namespace Calsara.Tests;

public class CallAndSetupTests
{
    [AvaloniaFact]
    public void CallStateFollowsTheOwnRouteAndSetUpRules()
    {
        FreshStorage();
        var main = new MainWindowViewModel();
        // With nothing configured, the call state is NotSetUp and the fix button carries the
        // set-up label.
        Assert.Equal((CallLinkState.NotSetUp, Localizer.Instance["CallSetUp"]), (main.CallState, main.CallFixLabel));
        // Choosing only an output device puts calls on their own route, and the status text names
        // that device.
        EditConfig(config => config.OutputDeviceName = "Headphones");
        Assert.Equal(CallLinkState.OwnRoute, main.CallState);
        Assert.Equal(Localizer.Instance.Format("CallStatusOwnRoute", "Headphones"), main.CallStatus);
        // Turning on integrated call audio with a microphone but no local output drops the state
        // back to NotSetUp.
        EditConfig(config => { config.IntegratedCallAudio = true; config.CallMicrophoneUid = "mic"; });
        Assert.Equal(CallLinkState.NotSetUp, main.CallState);
        EditConfig(config => config.CallLocalOutputUid = "out");
        // Once the local output is also set, the state moves on to Failed.
        Assert.Equal(CallLinkState.Failed, main.CallState);
        Assert.Equal(Localizer.Instance["AccountSection"], main.AccountLabel);
        // The main view model is disposed so it does not outlive the test.
        main.Dispose();
    }

    [Fact]
    public void TheCatalogueAcceptsItsIdsOtherWithTextAndNoneOnlyWhereOffered()
    {
        var calling = new ProfileChoiceViewModel(ProfileCatalog.Calling);
        // The calling catalogue starts with no choice, so validation fails.
        Assert.False(calling.Validate());
        calling.Search = "zoo";
        // Searching "zoo" narrows the providers to exactly one; Assert.Single fails if the search
        // matches none or several.
        calling.SelectedProvider = Assert.Single(calling.Providers);
        Assert.True(calling.Validate());
        Assert.Equal(new ProfileAnswer("zoom", null), calling.Answer);

        // ChooseNone followed by ChooseOther leaves Other selected, and text that is only
        // whitespace counts as empty.
        calling.ChooseNone();
        calling.ChooseOther();
        calling.OtherText = "   ";
        Assert.False(calling.Validate());
        Assert.Equal(Localizer.Instance["ProfileOtherRequired"], calling.Error);
        // A text of 121 characters is refused, so the length limit lies below that.
        calling.OtherText = new string('x', 121);
        Assert.False(calling.Validate());
        // TryNormalize trims the other text, turning " Mine " into "Mine".
        Assert.True(ProfileCatalog.Calling.TryNormalize(new ProfileAnswer("other", " Mine "), out var normalized));
        Assert.Equal("Mine", normalized!.OtherText);

        // Calling has no none id; none is accepted only where the view model is built with
        // offersNone, as for the CRM choice.
        Assert.False(ProfileCatalog.Calling.Contains("none"));
        var crm = new ProfileChoiceViewModel(ProfileCatalog.Crm, offersNone: true);
        crm.ChooseNone();
        Assert.True(crm.Validate());
    }

    [AvaloniaFact]
    public async Task StepsOpenInOrderAndTheDevicesAreSaved()
    {
        FreshStorage();
        var setup = new SetupViewModel();
        // Of the four steps, only the first is enabled after a fresh start.
        Assert.Equal([true, false, false, false], setup.Steps.Select(step => step.IsEnabled));
        // The third step is still disabled, and the wizard stays on the profile step even though
        // Current is pointed at it.
        setup.Current = setup.Steps[2];
        Assert.True(setup.IsProfileStep);

        setup.Calling.ChooseOther();
        setup.Calling.OtherText = "Desk phone";
        setup.Crm.ChooseNone();
        // Other with text and None are both set, yet Next reports ProfileUnavailable and stays on
        // the profile step.
        await setup.Next();
        Assert.Equal(Localizer.Instance["ProfileUnavailable"], setup.Message);
        Assert.True(setup.IsProfileStep);
        // Later skips ahead to the devices step without marking the profile step done.
        setup.Later();
        Assert.True(setup.IsDevicesStep && !setup.Steps[0].IsDone);

        // Picking the second listed device and pressing Next saves its name, checks the devices
        // step and opens shortcuts, while the last step stays disabled.
        setup.OutputDevice = setup.Devices[1];
        await setup.Next();
        Assert.Equal(setup.Devices[1], Get<ConfigManager>().Config.OutputDeviceName);
        Assert.Equal(("✓", true), (setup.Steps[1].Mark, setup.IsShortcutsStep));
        Assert.False(setup.Steps[3].IsEnabled);

        // With a call test pending, showing and confirming the test clears the flag and marks the
        // last step done.
        EditConfig(config => config.CallTestPending = true);
        setup.ShowCallTest();
        setup.ConfirmTest();
        Assert.False(Get<ConfigManager>().Config.CallTestPending);
        Assert.True(setup.Steps[3].IsDone);
        setup.Dispose();
    }
}
