using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Models;
namespace Lanrera.Windows.ViewModels;

public partial class MainUIViewModel
{
    // OBSERVABLE PROPERTIES
    [ObservableProperty] private string _highlightKeyword;
    [ObservableProperty] private bool _isSentView;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty]
    private bool _isThreadCollapsed;
    [ObservableProperty] private EmailEntity? _selectedEmail;
    [ObservableProperty] private EmailEntity? _hoveredEmail;
    [ObservableProperty]
    private KeyboardPane _focusedPane = KeyboardPane.MailList;
    [ObservableProperty] private bool _isNavigatorOpen;
    [ObservableProperty] private string? _readingSelectedMailKey;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _unreadCount;
    [ObservableProperty] private EmailSearchScope _searchScope = EmailSearchScope.Current;
    [ObservableProperty] private EmailFilterManager.SearchFields _searchFields = EmailFilterManager.SearchFields.All;
    [ObservableProperty] private string? _searchBodyNotice;
    [ObservableProperty] private bool _isShowingSearchResults;
    [ObservableProperty] private int _userColorsRevision;
    [ObservableProperty] private bool _isWorkflowEnabled;
    [ObservableProperty] private int? _selectedRecentSearchIndex;
    [ObservableProperty] private IReadOnlyList<UndoArchiveSnapshot>? _lastUndoArchive;
    [ObservableProperty] private bool _hasLoadError;
    /// <summary>
    /// Revision counters like this one carry no data of their own; bumping the number raises a
    /// change notification so bound views refresh even when the referenced objects stay the same.
    /// </summary>
    [ObservableProperty] private int _selectionRevision;
    [ObservableProperty] private int _displayedCount;
    [ObservableProperty] private bool _hasMoreEmails;
    [ObservableProperty] private bool _isInitialSyncRunning;
    [ObservableProperty] private double _syncProgress;
    [ObservableProperty] private SyncIndicatorStage _syncStage = SyncIndicatorStage.Idle;
    [ObservableProperty] private double _syncStageProgress;
    [ObservableProperty] private string _syncStageText = "Idle";
    [ObservableProperty] private int _newEmailCountSinceIdle;
    [ObservableProperty] private bool _isComposeAccountPickerOpen;
    /// <summary>
    /// Starts as an empty list, never null, so bindings can enumerate it before any accounts are
    /// loaded.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<ComposeAccountChoice> _composeAccountChoices = [];
    [ObservableProperty] private string? _composeAccountPickerSelection;
    [ObservableProperty] private int _archiveFoldRevision;
    [ObservableProperty] private int _trashEmailCount;

    /// <summary>
    /// Runs only when IsLoading actually changes value, because the generated setter skips equal
    /// assignments.
    /// </summary>
    partial void OnIsLoadingChanged(bool value)
    {
        // ShowEmptyState and ShowLoadErrorState are computed from IsLoading, so the generated
        // setter alone does not refresh them; without these notifications the empty-state and
        // error-state panels keep their old visibility after loading finishes.
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ShowLoadErrorState));
    }
}
