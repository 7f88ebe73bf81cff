using Avalonia.Media.Imaging;
using Lanrera.Windows.EmailControl;

namespace Lanrera.Avalonia.Views.EmailControl;

/// <summary>
/// One saved business card as the sender's card strip shows it: the card, whether it is the one
/// attached to the mail, whether it is the default, and its image.
/// </summary>
public sealed class BusinessCardRowItem
{
    public BusinessCardRowItem(BusinessCard card, bool isInserted, bool isDefaultCard)
    {
        Id = card.Id;
        Name = card.Name;
        Type = card.IsCompany;
        IsInserted = isInserted;
        IsDefaultCard = isDefaultCard;
        if (card.Photo is { Length: > 0 } bytes)
        {
            try { DataImage = new Bitmap(new MemoryStream(bytes)); }
            catch (Exception ex) { Serilog.Log.Warning(ex, "[BusinessCard] 카드 이미지 해석 실패 — 유형 아이콘으로 표시"); }
        }
    }

    public Guid Id { get; }
    public string Name { get; }
    /// <summary>True for a company card, false for a personal one.</summary>
    public bool Type { get; }
    public bool IsInserted { get; }
    public bool IsDefaultCard { get; }
    public Bitmap? DataImage { get; }
    public bool HasDataImage => DataImage is not null;
    public bool HasNoDataImage => DataImage is null;
}
