namespace Lanrera.Windows.ViewModels;

/// <summary>A business card row, as the card pickers read it.</summary>
public interface IBusinessCardRow
{
    Guid Id { get; }
    string Name { get; }
    bool IsCompany { get; }
    byte[]? Photo { get; }
}
