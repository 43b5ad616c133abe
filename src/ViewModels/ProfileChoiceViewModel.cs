using System.Collections.Generic;
using System.Linq;
using Calsara.Helpers.Accounts;
using Calsara.Localization;

namespace Calsara.ViewModels
{
    /// <summary>
    /// One program or CRM in the sign-up picker, wrapping the window's own
    /// catalogue entries. It holds one for the window's lifetime, so the
    /// search filtering references the same objects rather than copying them.
    /// </summary>
    public sealed class ProfileProviderOption : ViewModelBase
    {
        private readonly ProfileCatalogEntry entry;

        /// <summary>
        /// Holds a reference to the entry; labels are read live so a language change shows on the
        /// next notification.
        /// </summary>
        public ProfileProviderOption(ProfileCatalogEntry entry)
        {
            this.entry = entry;
            FollowLanguage();
        }
        public string Id => entry.Id;
        public string Label => entry.DisplayName(Localizer.Instance.Language);
    }

    /// <summary>
    /// Which program does the user actually operate? A searchable dropdown of
    /// the shared catalogue, an "Other" that uses their own words, and — for
    /// CRMs, where a volunteer without one is entirely normal — "None".
    /// </summary>
    public sealed class ProfileChoiceViewModel : ViewModelBase
    {
        private readonly ProfileCatalog catalog;
        private readonly bool offersNone;
        private readonly ProfileProviderOption[] providers;
        private string search = "";
        private string? id;
        private string otherText = "";
        private string error = "";
        private IReadOnlyList<ProfileProviderOption>? filteredProviders;

        public ProfileChoiceViewModel(ProfileCatalog catalog, bool offersNone = false)
        {
            this.catalog = catalog;
            this.offersNone = offersNone;
            // Built once; Search filters this array, and SelectedProvider only accepts its
            // members.
            providers = [.. catalog.Providers.Select(entry => new ProfileProviderOption(entry))];
            FollowLanguage();
        }

        public bool OffersNone => offersNone;

        public string OtherLabel => Localizer.Instance[
            offersNone ? "ProfileOther" : "ProfileOtherProgram"];

        public string NoMatchesText => Localizer.Instance[
            offersNone ? "ProfileCrmNoMatches" : "ProfileNoMatches"];

        public string Search
        {
            get => search;
            set
            {
                if (search == value)
                    return;
                search = value;
                // Matching is left to the catalogue; results are mapped back by id onto the
                // existing options so the selected instance stays the same object.
                var matches = catalog.SearchProviders(value)
                    .Select(entry => entry.Id).ToHashSet();
                filteredProviders = providers.Where(option => matches.Contains(option.Id)).ToArray();
                Refresh();
            }
        }

        /// <summary>
        /// Null until the first search, meaning unfiltered.
        /// </summary>
        public IReadOnlyList<ProfileProviderOption> Providers => filteredProviders ??= providers;

        public bool NoMatches => Providers.Count == 0;

        public ProfileProviderOption? SelectedProvider
        {
            get => providers.FirstOrDefault(option => option.Id == id);
            set
            {
                // Null assignments are ignored, so a ComboBox clearing its selection when the
                // filtered list drops the item does not erase the answer.
                if (value != null && value.Id != id && providers.Contains(value))
                    Choose(value.Id);
            }
        }

        /// <summary>
        /// "none" and "other" are reserved ids beside the catalogue ids.
        /// </summary>
        public bool IsNone => id == "none";
        public bool IsOther => id == "other";
        public bool HasAnswer => id != null;

        public string SelectedLabel => id == null
            ? Localizer.Instance["ProfileNoSelection"]
            : SelectedProvider?.Label
              ?? Localizer.Instance[IsOther ? "ProfileOther" : "ProfileNone"];

        public string OtherText
        {
            get => otherText;
            // Typing clears any error, even one not about the other text.
            set { otherText = value; error = ""; Refresh(); }
        }
        /// <summary>
        /// The no-matches text already tells the user to pick, so this error would only repeat it.
        /// </summary>
        private bool ErrorRepeatsNoMatches =>
            error == "ProfileChooseAnswer" && NoMatches;

        public string Error => error.Length > 0 && !ErrorRepeatsNoMatches
            ? Localizer.Instance[error]
            : "";

        public bool HasError => error.Length > 0 && !ErrorRepeatsNoMatches;

        /// <summary>
        /// What goes to the server: a catalogue id, or "other" with the words
        /// the user chose for it.
        /// </summary>
        public ProfileAnswer? Answer => id != null
            ? new ProfileAnswer(id, IsOther ? OtherText : null)
            : null;

        public void ChooseNone()
        {
            // "None" is refused where it is not offered, leaving the answer unchanged.
            if (offersNone)
                Choose("none");
        }

        public void ChooseOther() => Choose("other");

        private void Choose(string answerId)
        {
            id = answerId;
            error = "";
            Refresh();
        }

        /// <summary>
        /// Normalises through the catalogue itself, so an unknown id cannot be sent.
        /// </summary>
        public bool Validate()
        {
            bool ok = catalog.TryNormalize(Answer, out _);
            // No choice at all gets a choose message; any refused choice is reported as missing
            // other text.
            error = ok ? "" : id == null
                ? (offersNone ? "ProfileCrmChooseAnswer" : "ProfileChooseAnswer")
                : "ProfileOtherRequired";
            Refresh();
            return ok;
        }

        /// <summary>
        /// Restoring an earlier answer must not leave the dropdown filtered
        /// down to last week's search.
        /// </summary>
        public void Load(ProfileAnswer? answer)
        {
            // The backing fields are set directly so the Search setter's filtering does not run.
            search = "";
            filteredProviders = providers;
            // An id the catalogue no longer lists is not silently dropped or
            // kept: it is simply not a choice any more, and Validate will keep
            // refusing it until the person makes one.
            id = answer != null && catalog.Contains(answer.Id) ? answer.Id : null;
            otherText = id == "other" ? (answer?.OtherText ?? "") : "";
            error = "";
            Refresh();
        }

        /// <summary>
        /// An empty property name tells bindings every property may have changed.
        /// </summary>
        private void Refresh() => OnPropertyChanged(string.Empty);

        public override void Dispose()
        {
            foreach (var option in providers) option.Dispose();
            base.Dispose();
        }
    }
}
