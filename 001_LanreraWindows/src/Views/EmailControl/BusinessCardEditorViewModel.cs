/*
 * Edits one business card held as a private working copy, _card. Its fields are exposed as
 * notifying properties, and changes are written to BusinessCardStore.Shared on save, default,
 * insert or delete. Two flows share that copy: LoadInitial, LoadSaved, NewCard, Save and
 * SaveForInsert follow the card's own type, while BeginSheet, SelectType, PickSaved, CreateNew,
 * SaveCard, InsertCard and ToggleDefault are driven by SelectedIsCompany and IsEditing. Stored
 * cards are cloned on load, so edits only reach the store through a save call. Swapping _card is
 * followed by Raise(String.Empty) so bindings refresh every property. Preview HTML swaps the
 * inline image reference for a data URI.
 */
using System.ComponentModel;
using Lanrera.Windows.EmailControl;

namespace Lanrera.Windows.Views.EmailControl;

public sealed class BusinessCardEditorViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Offers eight preset accent colours; the AccentColorHex setter accepts any string and does
    /// not check against this list.
    /// </summary>
    public static IReadOnlyList<String> AccentPalette { get; } = new[]
    {
        "#007AFF", "#34C759", "#FF9500", "#FF3B30",
        "#AF52DE", "#5856D6", "#FF2D55", "#000000",
    };

    /// <summary>
    /// Starts as a blank personal card until a load, begin or new call replaces it.
    /// </summary>
    private BusinessCard _card = new() { Type = BusinessCardType.Personal };

    private void Raise(String name)
    { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }

    /// <summary>
    /// Null input becomes an empty string. When the ordinal comparison finds no change, both the
    /// assignment and the notification are skipped.
    /// </summary>
    private void Set(String current, String value, Action<String> apply, String name)
    {
        var v = value ?? String.Empty;
        if (String.Equals(current, v, StringComparison.Ordinal)) return;
        apply(v);
        Raise(name);
    }

    public Guid Id => _card.Id;

    public Boolean IsCompany
    {
        get => _card.Type == BusinessCardType.Company;
        set
        {
            // Image reads the logo or the photo according to card type, so flipping the type
            // raises Image as well.
            if (IsCompany == value) return;
            _card.Type = value ? BusinessCardType.Company : BusinessCardType.Personal;
            Raise(nameof(IsCompany));
            Raise(nameof(Image));
        }
    }

    public String Name
    {
        get => _card.Name;
        // Only this setter compares IsValid before and after the change, raising IsValid when
        // validity flips. The refusal logs elsewhere use the reason no_name.
        set { var before = _card.IsValid; Set(_card.Name, value, v => _card.Name = v, nameof(Name)); if (before != _card.IsValid) Raise(nameof(IsValid)); }
    }

    public String Title { get => _card.Title; set => Set(_card.Title, value, v => _card.Title = v, nameof(Title)); }
    public String CompanyName { get => _card.CompanyName; set => Set(_card.CompanyName, value, v => _card.CompanyName = v, nameof(CompanyName)); }
    public String Department { get => _card.Department; set => Set(_card.Department, value, v => _card.Department = v, nameof(Department)); }
    public String Email { get => _card.Email; set => Set(_card.Email, value, v => _card.Email = v, nameof(Email)); }
    public String Phone { get => _card.Phone; set => Set(_card.Phone, value, v => _card.Phone = v, nameof(Phone)); }

    public String Mobile { get => _card.Mobile; set => Set(_card.Mobile, value, v => _card.Mobile = v, nameof(Mobile)); }

    public String Website { get => _card.Website; set => Set(_card.Website, value, v => _card.Website = v, nameof(Website)); }
    public String Address { get => _card.Address; set => Set(_card.Address, value, v => _card.Address = v, nameof(Address)); }
    public String LinkedIn { get => _card.LinkedIn; set => Set(_card.LinkedIn, value, v => _card.LinkedIn = v, nameof(LinkedIn)); }
    public String Twitter { get => _card.Twitter; set => Set(_card.Twitter, value, v => _card.Twitter = v, nameof(Twitter)); }
    public String AccentColorHex { get => _card.AccentColorHex; set => Set(_card.AccentColorHex, value, v => _card.AccentColorHex = v, nameof(AccentColorHex)); }

    /// <summary>
    /// Writes the logo for company cards and the photo otherwise. SlotImage and HasSlotImage are
    /// raised too, because they can point at the same field.
    /// </summary>
    public Byte[]? Image
    {
        get => IsCompany ? _card.CompanyLogo : _card.ProfilePhoto;
        set
        {
            if (IsCompany) _card.CompanyLogo = value; else _card.ProfilePhoto = value;
            Raise(nameof(Image));
            Raise(nameof(SlotImage));
            Raise(nameof(HasSlotImage));
        }
    }

    public Boolean IsValid => _card.IsValid;

    public void LoadInitial()
    {
        // Preference order is the default card, then the selected card, then a blank personal
        // card; a clone is used here so edits stay off the stored card until a Save path runs.
        _card = Clone(BusinessCardStore.Shared.DefaultCard ?? BusinessCardStore.Shared.SelectedCard ?? new BusinessCard { Type = BusinessCardType.Personal });
        // An empty property name tells INotifyPropertyChanged listeners that every property
        // changed.
        Raise(String.Empty);
    }

    public Boolean LoadSaved(Guid id)
    {
        // An unknown id returns false and leaves the current working card in place.
        var card = BusinessCardStore.Shared.Cards.FirstOrDefault(c => c.Id == id);
        if (card is null) return false;
        _card = Clone(card);
        Raise(String.Empty);
        return true;
    }

    public void NewCard(Boolean company)
    {
        _card = Blank(company);
        Raise(String.Empty);
    }

    /// <summary>
    /// Hands the working object itself to the store. SaveCard, InsertCard and ToggleDefault pass a
    /// Clone instead.
    /// </summary>
    public void Save() => BusinessCardStore.Shared.Save(_card);

    public void SaveAsDefault()
    {
        BusinessCardStore.Shared.Save(_card);
        BusinessCardStore.Shared.SetAsDefault(_card);
    }

    /// <summary>
    /// An invalid card is refused with a log and null; otherwise the card is saved and its Id
    /// returned for insertion.
    /// </summary>
    public Guid? SaveForInsert()
    {
        if (!_card.IsValid) { RefusedForLog("삽입", "no_name"); return null; }
        BusinessCardStore.Shared.Save(_card);
        Serilog.Log.Information("[명함] 삽입 card={Card} type={Type}", Lanrera.Windows.ViewModels.ActionLog.Id(_card.Id), _card.Type);
        return _card.Id;
    }

    public String PreviewHtml()
    {
        var html = _card.ToEmailHtml();
        if (_card.GetInlineImage() is { } image)
        {
            var data = Convert.ToBase64String(image.Data);
            // Replaces the cid: reference with a base64 data URI of the same image, so the preview
            // renders without an attachment.
            html = html.Replace("cid:" + _card.LogoContentID, "data:" + image.MimeType + ";base64," + data);
        }
        return html;
    }

    public String PreviewDocument(String bodyBackground)
    {
        var snippet = PreviewHtml();
        // A leading double break collapses to one; for example, "<br><br><table>" becomes
        // "<br><table>".
        if (snippet.StartsWith("<br><br>", StringComparison.Ordinal))
            snippet = "<br>" + snippet["<br><br>".Length..];

        // bodyBackground is placed into the CSS unchanged.
        return "<!DOCTYPE html>\n" +
               "<html>\n<head>\n    <meta charset=\"UTF-8\">\n    <style>\n" +
               "        body {\n            margin: 0;\n            padding: 0;\n" +
               "            background: " + bodyBackground + ";\n" +
               "            font-family: -apple-system, BlinkMacSystemFont, sans-serif;\n        }\n" +
               "    </style>\n</head>\n<body>\n    " + snippet + "\n</body>\n</html>";
    }

    public static IReadOnlyList<BusinessCardRow> SavedCards() =>
        BusinessCardStore.Shared.Cards.Select(Row).ToList();

    public static BusinessCardRow Row(BusinessCard c)
    {
        var company = c.Type == BusinessCardType.Company;
        // The row subtitle is the company name for company cards and the title for personal ones.
        var kind = company ? c.CompanyName : c.Title;
        var isDefault = BusinessCardStore.Shared.DefaultCardID is { } d && d == c.Id;
        return new BusinessCardRow(c.Id, c.Name, kind, company, isDefault, c.AccentColorHex);
    }

    /// <summary>
    /// These setters raise no notification themselves; callers surface changes through
    /// Raise(String.Empty) or an explicit Raise.
    /// </summary>
    public Boolean SelectedIsCompany { get; private set; }
    public Boolean IsEditing { get; private set; }

    public Boolean IsDefault =>
        BusinessCardStore.Shared.DefaultCardID is { } id && id == _card.Id;

    /// <summary>
    /// Chooses the slot by SelectedIsCompany, not by the card's own Type, so the sheet flow can
    /// differ from Image.
    /// </summary>
    public Byte[]? SlotImage
    {
        get => SelectedIsCompany ? _card.CompanyLogo : _card.ProfilePhoto;
        set
        {
            if (SelectedIsCompany) _card.CompanyLogo = value; else _card.ProfilePhoto = value;
            Raise(nameof(SlotImage));
            Raise(nameof(HasSlotImage));
            Raise(nameof(Image));
        }
    }

    public Boolean HasSlotImage => SlotImage is not null;

    public void BeginSheet()
    {
        // Resets the sheet to a fresh personal card that is not marked as being edited.
        SelectedIsCompany = false;
        IsEditing = false;
        _card = Blank(false);
        Raise(String.Empty);
    }

    public void SelectType(Boolean company)
    {
        if (SelectedIsCompany == company) return;
        SelectedIsCompany = company;
        // When not editing, switching type replaces the card with a blank of the new type. While
        // editing, the card is kept and only the image slot SlotImage uses changes.
        if (!IsEditing) _card = Blank(company);
        Raise(String.Empty);
    }

    public Boolean PickSaved(Guid id)
    {
        var card = BusinessCardStore.Shared.Cards.FirstOrDefault(c => c.Id == id);
        if (card is null) return false;
        _card = Clone(card);
        IsEditing = true;
        // Aligns the sheet's type selection with the picked card's own type.
        SelectedIsCompany = _card.IsCompany;
        Raise(String.Empty);
        return true;
    }

    public void CreateNew()
    {
        IsEditing = false;
        _card = Blank(SelectedIsCompany);
        Raise(String.Empty);
    }

    public void SaveCard()
    {
        if (!_card.IsValid) { RefusedForLog("저장", "no_name"); return; }
        // After a first save, IsEditing becomes true, so a later SelectType keeps this card
        // instead of blanking it.
        BusinessCardStore.Shared.Save(Clone(_card));
        IsEditing = true;
        Raise(nameof(IsEditing));
        Raise(nameof(IsDefault));
    }

    public void DeleteSaved(Guid id)
    {
        var target = BusinessCardStore.Shared.Cards.FirstOrDefault(c => c.Id == id);
        // Confirmation is asked only for a card that exists; cancelling returns before anything
        // changes.
        if (target is not null &&
            !Lanrera.Windows.ViewModels.IrreversibleConfirm.Ask(
                "business_card.delete",
                Lanrera.Windows.ViewModels.AppCopy.L("card.deleteConfirmTitle"),
                Lanrera.Windows.ViewModels.AppCopy.L("card.deleteConfirmMessage",
                    string.IsNullOrWhiteSpace(target.Name) ? Lanrera.Windows.ViewModels.AppCopy.L("common.noSubject") : target.Name),
                Lanrera.Windows.ViewModels.AppCopy.L("common.delete"))) return;
        if (target is not null) BusinessCardStore.Shared.Delete(target);
        else Serilog.Log.Information("[명함] 삭제 거절 reason=not_found card={Card}", Lanrera.Windows.ViewModels.ActionLog.Id(id));
        // If the card being edited was deleted, or its id is missing from the store, the sheet
        // falls back to a blank of the selected type.
        if (_card.Id == id)
        {
            _card = Blank(SelectedIsCompany);
            IsEditing = false;
        }
        Raise(String.Empty);
    }

    public void ToggleDefault()
    {
        // When the card is not yet the default, a clone is saved first and then marked default.
        if (IsDefault) BusinessCardStore.Shared.ClearDefault();
        else
        {
            BusinessCardStore.Shared.Save(Clone(_card));
            BusinessCardStore.Shared.SetAsDefault(_card);
        }
        Raise(nameof(IsDefault));
    }

    public Guid? InsertCard()
    {
        if (!_card.IsValid) { RefusedForLog("삽입", "no_name"); return null; }
        BusinessCardStore.Shared.Save(Clone(_card));
        Serilog.Log.Information("[명함] 삽입 card={Card} type={Type} 편집중={Editing}", Lanrera.Windows.ViewModels.ActionLog.Id(_card.Id), _card.Type, IsEditing);
        return _card.Id;
    }

    private void RefusedForLog(String what, String reason) =>
        Serilog.Log.Information("[명함] {What} 거절 reason={Reason} card={Card}", what, reason, Lanrera.Windows.ViewModels.ActionLog.Id(_card.Id));

    /// <summary>
    /// Cast throws InvalidCastException for any card that does not implement IBusinessCardRow.
    /// </summary>
    public IReadOnlyList<Lanrera.Windows.ViewModels.IBusinessCardRow> SavedCardsOfSelectedType() =>
        BusinessCardStore.Shared.Cards.Where(c => c.IsCompany == SelectedIsCompany)
            .Cast<Lanrera.Windows.ViewModels.IBusinessCardRow>().ToList();

    private static BusinessCard Blank(Boolean company) => new() { Type = company ? BusinessCardType.Company : BusinessCardType.Personal };

    /// <summary>
    /// Copies every field, Id included, so saving the clone targets the same card. The image byte
    /// arrays are shared references, not copied.
    /// </summary>
    private static BusinessCard Clone(BusinessCard c) => new()
    {
        Id = c.Id, Type = c.Type, Name = c.Name, Title = c.Title, Email = c.Email, Phone = c.Phone,
        Mobile = c.Mobile, Website = c.Website, Address = c.Address, CompanyName = c.CompanyName,
        Department = c.Department, CompanyLogo = c.CompanyLogo, ProfilePhoto = c.ProfilePhoto,
        LinkedIn = c.LinkedIn, Twitter = c.Twitter, AccentColorHex = c.AccentColorHex,
    };
}
