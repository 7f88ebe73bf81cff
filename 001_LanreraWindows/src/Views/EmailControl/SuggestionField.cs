namespace Lanrera.Windows.Views.EmailControl;

/// <summary>The recipient field the address suggestions belong to; NotSet while none is focused.</summary>
public enum SuggestionField
{
    NotSet,
    To,
    Cc,
    Bcc,
}
