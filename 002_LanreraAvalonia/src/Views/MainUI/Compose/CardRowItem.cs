/*
 * Copies a business card row into fixed display values, decoding the photo bytes into a bitmap
 * once so the flags can choose between the photo, a person placeholder or a company placeholder.
 */
using Avalonia.Media.Imaging;
using System;
using System.IO;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Views.MainUI.Compose;

public sealed class CardRowItem
{
    public Guid Id { get; }
    public string Name { get; }
    public string TypeName { get; }
    public bool IsCompany { get; }
    public bool IsDefault { get; }
    public bool IsSelected { get; }
    public Bitmap? Photo { get; }
    public bool HasPhoto => Photo is not null;
    public bool NoPhoto => Photo is null;
    public bool NoPersonPhoto => Photo is null && !IsCompany;
    public bool NoCompanyPhoto => Photo is null && IsCompany;

    public CardRowItem(IBusinessCardRow card, string typeName, bool isDefault, bool isSelected, string? untitled = null)
    {
        Id = card.Id;
        // Falls back to untitled only when the card name is null or empty and a fallback was
        // given.
        Name = string.IsNullOrEmpty(card.Name) && untitled is not null ? untitled : card.Name;
        TypeName = typeName;
        IsCompany = card.IsCompany;
        IsDefault = isDefault;
        IsSelected = isSelected;
        Photo = Decode(card.Photo);
    }

    private static Bitmap? Decode(byte[]? data)
    {
        // Missing or empty bytes, or bytes the bitmap cannot decode, leave the row without a photo
        // rather than throwing.
        if (data is not { Length: > 0 }) return null;
        try { return new Bitmap(new MemoryStream(data)); }
        catch { return null; }
    }
}
