using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Models;

/// <summary>
/// Message header row of one account's mail store (table Emails). The body lives 1:1 in
/// <see cref="EmailBodyEntity"/> (same Id); AI outputs per language in <see cref="EmailAIDataEntity"/>.
/// Rows are shown in lists, so property changes are notified.
/// </summary>
[Table("Emails")]
public partial class EmailEntity : ObservableObject, IMailRow
{
    /// <summary>Row id (EmailIdKeyTool: folder path + UID, or the provider's message id).</summary>
    [ObservableProperty] [property: Key] [property: MaxLength(128)] private string _id = string.Empty;

    /// <summary>Account (mailbox owner) this row belongs to.</summary>
    [ObservableProperty] [property: MaxLength(256)] private string? _accountEmail;

    /// <summary>IMAP UID in the folder named by <see cref="FolderRole"/>; 0 when not valid there.</summary>
    [ObservableProperty] private long _uid;

    [ObservableProperty] private long _threadID;

    /// <summary>RFC 5322 Message-ID.</summary>
    [ObservableProperty] [property: MaxLength(256)] private string? _rfcMessageID;

    /// <summary>Sender address.</summary>
    [ObservableProperty] [property: MaxLength(256)] private string? _email;

    /// <summary>Sender display name.</summary>
    [ObservableProperty] [property: MaxLength(256)] private string? _sender;

    [ObservableProperty] [property: MaxLength(2048)] private string? _subject;

    /// <summary>Comma-separated To recipients.</summary>
    [ObservableProperty] private string? _toRecipients;

    /// <summary>Date of the message (UTC).</summary>
    [ObservableProperty] private DateTime? _timestamp;

    /// <summary>Folder role: inbox, sent, draft, archive, trash, spam ...</summary>
    [ObservableProperty] [property: MaxLength(64)] private string? _folderRole;

    /// <summary>Folder kind shown to the user (Received, Sent, Draft ...).</summary>
    [ObservableProperty] [property: MaxLength(64)] private string? _inboxType;

    [ObservableProperty] private string? _inbox;

    [ObservableProperty] private bool _isOutgoing;
    [ObservableProperty] private bool _isRead;
    [ObservableProperty] private bool _isDraft;
    [ObservableProperty] private bool _isFlagged;
    [ObservableProperty] private bool _isArchived;

    /// <summary>Where a draft came from.</summary>
    [ObservableProperty] private string? _draftOrigin;

    [ObservableProperty] private string? _emailColorTag;

    /// <summary>Comma-separated custom labels; see <see cref="LabelList"/>.</summary>
    [ObservableProperty] private string? _labels;

    /// <summary>UTF-8 JSON of the header info (EmailHeaderInfo).</summary>
    [ObservableProperty] private byte[]? _headerInfoJSON;

    /// <summary>X-Lanrera-Client-ID of a mail sent from this app.</summary>
    [ObservableProperty] [property: MaxLength(128)] private string? _clientID;

    /// <summary>Cross-folder identity key ("cid:..."); duplicates are allowed.</summary>
    [ObservableProperty] [property: MaxLength(256)] private string? _dedupeKey;

    /// <summary>Last time the user opened this mail (UTC).</summary>
    [ObservableProperty] private DateTime? _lastViewedAt;

    /// <summary>Who handled the mail first: "user" or "workflow".</summary>
    [ObservableProperty] [property: MaxLength(32)] private string? _processedBy;

    /// <summary>Encoded reference token of the mail.</summary>
    [ObservableProperty] private string? _referenceToken;

    [ObservableProperty] private string? _anchorURI;

    /// <summary>AI summary text.</summary>
    [ObservableProperty] private string? _aiSummary;

    /// <summary>AI action / approval JSON.</summary>
    [ObservableProperty] private string? _action;

    /// <summary>AI processing status.</summary>
    [ObservableProperty] private string? _status;

    [ObservableProperty] private EmailBodyEntity? _body;

    public ICollection<EmailAIDataEntity> AiDataEntries { get; set; } = new List<EmailAIDataEntity>();

    /// <summary><see cref="Labels"/> split on commas, trimmed, empty entries dropped.</summary>
    [NotMapped]
    public IReadOnlyList<string> LabelList =>
        string.IsNullOrWhiteSpace(Labels)
            ? Array.Empty<string>()
            : Labels.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Label id of a tag row (negative for rows that only carry a label); 0 for folder rows.</summary>
    [NotMapped]
    public int KeywordID { get; set; }

    /// <summary>Bumped when a row's shown values were patched in place, so bound cells redraw.</summary>
    [NotMapped]
    public int RowRevision { get; private set; }

    public void BumpRowRevision()
    {
        RowRevision++;
        OnPropertyChanged(nameof(RowRevision));
    }

    /// <summary>
    /// A short identity of the loaded body (fetch state and part lengths), used as a re-render key:
    /// it changes when a body arrives or is replaced. "none" while no body row is attached.
    /// </summary>
    [NotMapped]
    public string BodySignature =>
        Body is not { } b
            ? "none"
            : string.Join(":", b.HasBodyContent ? "1" : "0", b.BodyFetchStatus ?? "-",
                b.HtmlLength, b.PlainLength, b.ContentLength, b.IsHeaderStub ? "stub" : "full");

    partial void OnBodyChanged(EmailBodyEntity? value) => OnPropertyChanged(nameof(BodySignature));

    partial void OnLabelsChanged(string? value) => OnPropertyChanged(nameof(LabelList));
}
