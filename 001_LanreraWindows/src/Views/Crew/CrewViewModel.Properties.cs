/*
 * Declares the screen's selection, delete-dialog, filter and settings state as generated
 * observable properties, and hooks the change handlers for the selected crew and the document
 * filter.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.Crew;

// [ObservableProperty] 필드와 그 변경 핸들러.
public partial class CrewViewModel
{
    [ObservableProperty]
    private Crew? _selectedCrew;

    [ObservableProperty]
    private CrewDocument? _selectedDocument;

    [ObservableProperty]
    private bool _showDeleteConfirmation;

    [ObservableProperty]
    private Crew? _crewToDelete;

    [ObservableProperty]
    private bool _showSettings;

    [ObservableProperty]
    private CrewDocumentType? _documentFilter;

    [ObservableProperty]
    private CrewSettingsTab _settingsTab;

    [ObservableProperty]
    private string? _expandedAccountId;

    partial void OnSelectedCrewChanged(Crew? value)
    {
        RebuildFilteredDocuments();
        // UnreadCount is computed from SelectedCrew and has no backing field, so its change has to
        // be raised by hand whenever the crew changes.
        OnPropertyChanged(nameof(UnreadCount));
    }

    partial void OnDocumentFilterChanged(CrewDocumentType? value)
    {
        RebuildFilteredDocuments();
        RefreshChipStates();
    }
}
