/*
 * Holds one setup step's display state: a fixed nav index and number, a label looked up when read,
 * and done/enabled flags that notify only on real change.
 */
namespace Calsara.ViewModels;

public sealed class SetupStepItem : ViewModelBase
{
    private readonly string labelKey;
    private bool done;
    private bool enabled;

    internal SetupStepItem(int nav, string number, string labelKey)
    {
        Nav = nav;
        Number = number;
        this.labelKey = labelKey;
        FollowLanguage();
    }

    public int Nav { get; }

    public string Number { get; }

    /// <summary>
    /// The label is read from the localizer on each get, so nothing is cached here.
    /// </summary>
    public string Label => Localization.Localizer.Instance[labelKey];

    public bool IsDone
    {
        get => done;
        internal set
        {
            if (done == value)
                return;

            done = value;
            OnPropertyChanged();
            // Mark is derived from done and has no setter, so it is notified here, e.g. switching
            // from "2" to "✓".
            OnPropertyChanged(nameof(Mark));
        }
    }

    public bool IsEnabled
    {
        get => enabled;
        internal set
        {
            if (enabled == value)
                return;

            enabled = value;
            OnPropertyChanged();
        }
    }

    public string Mark => done ? "✓" : Number;
}
