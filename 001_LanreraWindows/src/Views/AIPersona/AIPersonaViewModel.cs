/*
 * Manages the reply template list and routes its five commands through an injected
 * IPersonaDialogs. Results are persisted in ReplyTemplateStore.Shared. Add and edit hand the
 * dialog a clone, and only a non-null draft coming back is saved, so a cancel or a missing Dialogs
 * leaves the store untouched. Applying a template looks for bracketed placeholders. With none, the
 * body goes straight to OnInsert; otherwise a fill dialog produces the text first. The AI builder
 * needs both SentMailProvider and AiTemplateGenerator, and the host assigns these, OnInsert and
 * Dialogs after construction.
 */
using Lanrera.Windows.Manager;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace Lanrera.Windows.Views.AIPersona;

/// <summary>
/// 문구 모음·AI 문체(Windows 전용) — 회신 템플릿 목록과 그 행동(추가·수정·삭제·AI 만들기·적용)의 자리.
/// </summary>
public class AIPersonaViewModel : ObservableObject
{
    /// <summary>
    /// Every instance of this view model shares the same singleton store, so Templates is one list
    /// common to all of them.
    /// </summary>
    private readonly ReplyTemplateStore _store = ReplyTemplateStore.Shared;
    private readonly SessionManager _session;
    private readonly LocalizationManager _loc;

    /// <summary>번역기.</summary>
    public LocalizationManager Loc => _loc;

    public AIPersonaViewModel(SessionManager session, LocalizationManager loc)
    {
        _session = session;
        _loc = loc;
        AddManualCommand = new RelayCommand(AddManual_);
        // CanExecute reads AiAvailable, which depends on the two delegate properties set after
        // construction. ShowAIBuilder_ checks the same condition again because Execute can be
        // invoked directly.
        ShowAIBuilderCommand = new RelayCommand(ShowAIBuilder_, () => AiAvailable);
        EditTemplateCommand = new RelayCommand<ReplyTemplate?>(Edit_);
        DeleteTemplateCommand = new RelayCommand<ReplyTemplate?>(Delete_);
        ApplyOrFillCommand = new RelayCommand<ReplyTemplate?>(ApplyOrFill_);
        // The store refills this collection with Clear and Add calls whenever its backing list
        // changes. Each of those fires this handler, which keeps the bound empty-state flag
        // current.
        Templates.CollectionChanged += (_, _) => OnPropertyChanged(nameof(IsTemplateListEmpty));
    }

    public ObservableCollection<ReplyTemplate> Templates => _store.Templates;

    // MARK: - 메일 쓰기와 잇는 자리

    /// <summary>템플릿 본문(치환 칸을 채운 뒤)을 메일 쓰기 자리에 넣는 통로.</summary>
    public System.Action<String>? OnInsert { get; set; }

    /// <summary>AI 템플릿 만들기에 쓸 보낸 메일 모음을 가져옴.</summary>
    public System.Func<System.Threading.Tasks.Task<List<SentMailSample>>>? SentMailProvider { get; set; }

    /// <summary>AI 로 템플릿 본문을 만듦.</summary>
    public System.Func<List<String>, String, System.Threading.Tasks.Task<String>>? AiTemplateGenerator { get; set; }

    /// <summary>보낸 메일 가져오기와 AI 만들기 통로가 모두 있으면 참. 없으면 만들기를 막음.</summary>
    public Boolean AiAvailable => SentMailProvider != null && AiTemplateGenerator != null;

    /// <summary>현재 계정 이메일 — 없으면 빈 글.</summary>
    public String AccountEmail => _session.CurrentUserEmail ?? string.Empty;

    /// <summary>문구 모음이 비었는지.</summary>
    public Boolean IsTemplateListEmpty => Templates.Count == 0;

    // MARK: - 표시글

    public String SidebarTitle => _loc.L("template.sidebarTitle");
    public String SidebarSubtitle => _loc.L("template.sidebarSubtitle");
    public String AddHelp => _loc.L("template.addHelp");
    public String AddManual => _loc.L("template.addManual");
    public String AddManualSub => _loc.L("template.addManualSub");
    public String AddAI => _loc.L("template.addAI");
    public String AddAISub => _loc.L("template.addAISub");
    public String ApplyToCompose => _loc.L("template.applyToCompose");
    public String EditLabel => _loc.L("common.edit");
    public String DeleteLabel => _loc.L("common.delete");
    public String EmptyTitle => _loc.L("template.emptyTitle");
    /// <summary>
    /// The AI wording is shown only when both the sent-mail provider and the generator delegate are
    /// present.
    /// </summary>
    public String EmptyDesc => AiAvailable ? _loc.L("template.emptyDescAI") : _loc.L("template.emptyDesc");
    public String MakeWithAI => _loc.L("template.makeWithAI");

    // MARK: - 행동

    public IRelayCommand AddManualCommand { get; }
    public IRelayCommand ShowAIBuilderCommand { get; }
    public IRelayCommand<ReplyTemplate?> EditTemplateCommand { get; }
    public IRelayCommand<ReplyTemplate?> DeleteTemplateCommand { get; }
    public IRelayCommand<ReplyTemplate?> ApplyOrFillCommand { get; }

    private void AddManual_()
    {
        var blank = new ReplyTemplate(string.Empty, string.Empty);
        // The dialog gets a copy of a blank template and returns either an edited draft or null.
        // Only a draft reaches Save, which copies its Id, Name and Body into the shared store.
        var draft = Dialogs?.EditTemplate(blank.Clone());
        if (draft is not null) _store.Save(draft);
        else Serilog.Log.Debug("[AIPersona] 템플릿 추가 취소 dialogs={Dialogs}", Dialogs is not null);
    }

    private void Edit_(ReplyTemplate? template)
    {
        if (template is null) return;
        // The dialog edits a clone, so the displayed item stays unchanged until Save runs. Save
        // passes the same Id back to the store.
        var draft = Dialogs?.EditTemplate(template.Clone());
        if (draft is not null) _store.Save(draft);
        else Serilog.Log.Debug("[AIPersona] 템플릿 수정 취소 template={Template} dialogs={Dialogs}", Lanrera.Windows.ViewModels.ActionLog.Id(template.Id.ToString()), Dialogs is not null);
    }

    private void Delete_(ReplyTemplate? template)
    {
        if (template is null) return;
        // Deletion only happens after this confirmation returns true. A blank or whitespace name
        // is shown as the common no-subject label in the message.
        if (!Lanrera.Windows.ViewModels.IrreversibleConfirm.Ask(
                "template.delete",
                _loc.L("template.deleteConfirmTitle"),
                _loc.L("template.deleteConfirmMessage",
                    string.IsNullOrWhiteSpace(template.Name) ? _loc.L("common.noSubject") : template.Name),
                _loc.L("common.delete")))
            return;
        _store.Delete(template.Id);
    }

    private void ShowAIBuilder_()
    {
        if (!AiAvailable)
        {
            Serilog.Log.Information("[AIPersona] AI 템플릿 만들기 거절 reason=ai_unavailable");
            return;
        }
        // The null-forgiving operators rely on the AiAvailable check just above.
        var draft = Dialogs?.BuildWithAi(AccountEmail, SentMailProvider!, AiTemplateGenerator!);
        if (draft is not null) _store.Save(draft);
        else Serilog.Log.Information("[AIPersona] AI 템플릿 만들기 → 저장 안 함(취소 · 표시기 없음) dialogs={Dialogs}", Dialogs is not null);
    }

    /// <summary>카드 누름: 치환 칸이 없으면 본문을 그대로, 있으면 채움 창에서 채운 값을 <see cref="OnInsert"/> 로 넘김.</summary>
    private void ApplyOrFill_(ReplyTemplate? template)
    {
        if (template is null) return;
        // Placeholders are bracketed words of 1 to 40 characters with no brackets or newline,
        // returned once each in first-seen order. For example, "Hi [Name], re [Topic] for [Name]"
        // yields ["Name", "Topic"].
        var placeholders = ReplyTemplateStore.ExtractPlaceholders(template.Body);
        if (placeholders.Count == 0)
        {
            Serilog.Log.Information("[AIPersona] 템플릿 적용 template={Template} 치환자리 0 → insert={Insert}", Lanrera.Windows.ViewModels.ActionLog.Id(template.Id.ToString()), OnInsert != null);
            // When OnInsert is unset, nothing is inserted and the result is only logged.
            OnInsert?.Invoke(template.Body);
        }
        else
        {
            // A null Dialogs and a user cancel both leave filled as null, and both end in the
            // cancel log branch.
            var filled = Dialogs?.FillPlaceholders(template.Body, placeholders);
            if (filled is not null)
            {
                Serilog.Log.Information("[AIPersona] 템플릿 적용 template={Template} 치환자리 {N} → 채움 · insert={Insert}", Lanrera.Windows.ViewModels.ActionLog.Id(template.Id.ToString()), placeholders.Count, OnInsert != null);
                OnInsert?.Invoke(filled);
            }
            else Serilog.Log.Information("[AIPersona] 템플릿 적용 취소 template={Template} 치환자리 {N}", Lanrera.Windows.ViewModels.ActionLog.Id(template.Id.ToString()), placeholders.Count);
        }
    }

    /// <summary>템플릿 편집·AI 만들기·치환 칸 채움 창을 여는 통로.</summary>
    public IPersonaDialogs? Dialogs { get; set; }
}
