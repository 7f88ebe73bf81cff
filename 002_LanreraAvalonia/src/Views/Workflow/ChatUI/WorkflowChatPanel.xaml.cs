/*
 * Runs the chat panel's input and interaction logic. It drives the input box's focus ring and a
 * slash menu that swaps the typed "/query" for a chosen placeholder. It sends on Enter, lets the
 * send button act as stop while busy, and copies selected text with U+2060 characters removed. It
 * also shows preset prompt cards, an ask-user card and the scroll-to-bottom button. Most handlers
 * forward to the view model in _vm and do nothing when it is null. The ask-user card keeps its
 * selection in private fields tied to the current request id, and choice and expand clicks redraw
 * the card through UpdateAskUser.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Theme;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Views.Workflow.Components.ViewModels;
using Lanrera.Windows.Views.Workflow.ViewModels;
using Serilog;

namespace Lanrera.Avalonia.Views.Workflow.ChatUI
{
    public partial class WorkflowChatPanel : UserControl
    {
        private void OnInputBlurred(object? sender, RoutedEventArgs e) => UpdateInputFocusRing(false);

        private void UpdateInputFocusRing(bool focused)
        {
            // Focused rings are 1.5 thick, unfocused 1.0. The negative half-thickness margin
            // pushes the ring outward as it thickens, and the corner radius grows by the same half
            // so the curve stays parallel: focused gives margin -0.75 and radius 16.75.
            double t = focused ? 1.5 : 1.0;
            InputCardRing.BorderThickness = new Thickness(t);
            InputCardRing.Margin = new Thickness(-t / 2);
            InputCardRing.CornerRadius = new CornerRadius(16 + t / 2);
            // The border brush is only retinted when a mode brush is set: alpha 0.4 when focused,
            // 0.15 otherwise.
            if (_modeBrush is { } mb)
                InputCardRing.BorderBrush = WithAlpha(mb, focused ? 0.4 : 0.15);
        }

        private void OnInputTextChanged(object? sender, TextChangedEventArgs e)
        {
            UpdateSlashMenu();
        }

        private void UpdateSlashMenu()
        {
            // InsertSlashSelection sets this flag while it writes the text, so its own edit does
            // not reopen the menu.
            if (_suppressSlashDetect) return;

            string text = InputBox.Text ?? "";
            int caret = InputBox.CaretIndex;
            if (caret > text.Length) caret = text.Length;

            // Searches backward from the character just before the caret. For "do /sum" with the
            // caret at 7, the search starts at 6 and finds '/' at 3, which follows a space, so it
            // counts as a trigger.
            int slashIdx = text.Length == 0 ? -1 : text.LastIndexOf('/', Math.Max(0, caret - 1));
            if (slashIdx >= 0
                && (slashIdx == 0 || char.IsWhiteSpace(text[slashIdx - 1])))
            {
                // The query keeps its leading slash: the example above yields "/sum". A space or
                // newline typed after the slash, as in "/sum x", closes the menu.
                string query = text.Substring(slashIdx, Math.Max(0, caret - slashIdx));
                if (!query.Contains(' ') && !query.Contains('\n'))
                {
                    // Remembers where the slash sits so InsertSlashSelection knows which span to
                    // replace.
                    _slashStart = slashIdx;
                    ShowSlashMenu(query);
                    return;
                }
            }

            CloseSlashMenu();
        }

        private void ShowSlashMenu(string query)
        {
            _slash.SearchQuery = query;
            SlashPopup.IsOpen = true;
        }

        private void CloseSlashMenu()
        {
            SlashPopup.IsOpen = false;
            // -1 means no slash span is active, which InsertSlashSelection treats as nothing to
            // replace.
            _slashStart = -1;
        }

        private void InsertSlashSelection(DataNodeMenuItem type)
        {
            string text = InputBox.Text ?? "";
            int caret = Math.Min(InputBox.CaretIndex, text.Length);
            // Bails out when no span is active or the caret has moved before the slash.
            if (_slashStart < 0 || _slashStart > caret)
            {
                CloseSlashMenu();
                return;
            }
            // Replaces the span from the slash up to the caret and keeps any text after the caret.
            // For "hi /sum" with slash at 3 and caret at 7, the result is "hi " plus the
            // placeholder, and the caret goes to 3 plus the placeholder's length.
            string before = text.Substring(0, _slashStart);
            string insert = type.Placeholder;
            string after = text.Substring(caret);
            string newText = before + insert + after;
            int newCaret = before.Length + insert.Length;

            _suppressSlashDetect = true;
            // Writes through the view model's InputText when one exists; otherwise it writes
            // straight to the box.
            if (_vm is { } vmInput) vmInput.InputText = newText;
            else InputBox.Text = newText;
            // The caret is set after the text and before the flag is cleared, so it lands right
            // after the inserted placeholder.
            InputBox.CaretIndex = newCaret;
            _suppressSlashDetect = false;

            CloseSlashMenu();
            InputBox.Focus();
        }

        /// <summary>
        /// Tunnel handler, so it sees keys before the text box does. While the slash menu is open,
        /// arrows, Tab, Enter and Escape drive the menu instead of moving the caret or inserting
        /// text.
        /// </summary>
        private void OnInputKeyDownTunnel(object? sender, KeyEventArgs e)
        {
            if (SlashPopup.IsOpen)
            {
                switch (e.Key)
                {
                    case Key.Up:
                        _slash.MoveSelection(-1);
                        e.Handled = true;
                        return;
                    case Key.Down:
                        _slash.MoveSelection(1);
                        e.Handled = true;
                        return;
                    case Key.Tab:
                    case Key.Enter:
                        _slash.SelectCurrent();
                        e.Handled = true;
                        return;
                    case Key.Escape:
                        CloseSlashMenu();
                        e.Handled = true;
                        return;
                }
                // Other keys pass through untouched so typing keeps filtering the menu. While the
                // menu is open, Enter never sends.
                return;
            }

            // Plain Return sends. Shift+Return is left unhandled for the text box.
            if (e.Key == Key.Return && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                e.Handled = true;
                _vm?.Send();
            }
        }

        private void OnInputKeyDown(object? sender, KeyEventArgs e)
        {
            // Skips events the tunnel handler already marked handled, so one keypress never calls
            // Send twice.
            if (e.Handled) return;
            if (e.Key == Key.Return && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                e.Handled = true;
                _vm?.Send();
            }
        }

        private void OnSendOrStop(object? sender, RoutedEventArgs e)
        {
            WorkflowAIChatViewModel? vm = _vm;
            if (vm is null) return;
            // While a reply is loading or an ask-user question is pending, the button acts as
            // stop.
            if (vm.IsLoading || vm.PendingAskUserRow is not null)
            {
                vm.CancelGeneration();
                return;
            }
            vm.Send();
        }

        private void OnReset(object? sender, RoutedEventArgs e) => _vm?.ClearConversation();

        private void OnCopyTunnel(object? sender, KeyEventArgs e)
        {
            // Accepts either the logical key or the physical C key, so the shortcut still matches
            // on keyboard layouts where C produces another character.
            if (e.Key != Key.C && e.PhysicalKey != PhysicalKey.C) return;
            if ((e.Source as SelectableTextBlock)?.SelectedText is not { Length: > 0 } selected) return;
            // Only selections containing U+2060 are taken over; every other copy goes through the
            // default handling.
            if (!selected.Contains('\u2060')) return;
            // Requires all of the platform's command modifiers to be held. Without platform
            // settings, either Control or Meta counts. Extra modifiers such as Shift do not block
            // the match.
            KeyModifiers primary = this.GetPlatformSettings()?.HotkeyConfiguration.CommandModifiers ?? KeyModifiers.None;
            bool primaryCopy = primary != KeyModifiers.None
                ? (e.KeyModifiers & primary) == primary
                : (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != KeyModifiers.None;
            if (!primaryCopy) return;
            // Marking the event handled stops the default copy, so only the stripped text reaches
            // the clipboard.
            e.Handled = true;
            // Started without awaiting; CopyStrippedAsync catches and logs its own failures.
            _ = CopyStrippedAsync(selected.Replace("\u2060", string.Empty));
        }

        private async Task CopyStrippedAsync(string text)
        {
            IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null)
            {
                // Without a top-level clipboard, the copy is skipped and only the length is
                // logged.
                Log.Debug("[채팅] 고른 글 복사 → no_clipboard len={Len}", text.Length);
                return;
            }
            // A failure logs the exception type name and the text length, never the text itself.
            try { await clipboard.SetTextAsync(text); }
            catch (Exception ex) { Log.Warning("[채팅] 고른 글 복사 → failed code={Code} len={Len}", ex.GetType().Name, text.Length); }
        }

        private void OnClose(object? sender, RoutedEventArgs e) => CloseRequested?.Invoke();

        private void OnLike(object? sender, RoutedEventArgs e)
        {
            // The sender's Tag carries the message id for this like or dislike.
            if (sender is Control { Tag: string id })
                _vm?.SubmitLike(id);
        }

        private void OnDislike(object? sender, RoutedEventArgs e)
        {
            if (sender is Control { Tag: string id })
                _vm?.SubmitDislike(id);
        }

        private void OnAnalysisSend(object? sender, RoutedEventArgs e)
        {
            // The flag tells the view model whether the user chose send (true) or don't send
            // (false).
            if (sender is Control { Tag: string id })
                _vm?.AnswerAnalysisAskAsync(id, true);
        }

        private void OnAnalysisDontSend(object? sender, RoutedEventArgs e)
        {
            if (sender is Control { Tag: string id })
                _vm?.AnswerAnalysisAskAsync(id, false);
        }

        private void OnAnalysisClose(object? sender, RoutedEventArgs e)
        {
            if (sender is Control { Tag: string id })
                _vm?.DismissAnalysisAsk(id);
        }

        private void OnRetryMcp(object? sender, RoutedEventArgs e) => _vm?.RetryLastMCPMessage();

        // ── Preset suggestions ────────────────────────────────────────

        private bool ShowPresetSuggestions()
        {
            WorkflowAIChatViewModel? vm = _vm;
            // Presets only show in universal chat, while idle, with no pending question and before
            // the user has sent anything.
            return vm is not null
                && _isUniversalChat
                && !vm.IsLoading
                && vm.PendingAskUserRow is null
                && !vm.HasUserMessage;
        }

        private void UpdatePresets()
        {
            PresetHost.IsVisible = ShowPresetSuggestions();
            // The top gap is 22 when message rows are visible and 6 when the list is empty.
            PresetHost.Margin = new Thickness(16, _visibleRowCount > 0 ? 22 : 6, 16, 0);
        }

        private void LayoutPresetGrid()
        {
            double availWidth = PresetHost.Bounds.Width;
            // Does nothing before the first layout pass (zero width) or when the items panel is
            // not a WrapPanel.
            if (availWidth <= 0 || PresetHost.ItemsPanelRoot is not WrapPanel wrap) return;
            const int minCols = 1;
            const double minItemWidth = 128.0;
            const double gap = 8.0;
            // n columns fit when n*128 + (n-1)*8 <= width, so n = floor((width+8)/136). A width of
            // 400 gives 3 columns of (400-16)/3 = 128; a width of 300 gives 2 columns of 146.
            int cols = Math.Max(minCols, (int)Math.Floor((availWidth + gap) / (minItemWidth + gap)));
            double exact = (availWidth - gap * (cols - 1)) / cols;
            // Rounds down to three decimals so the items plus gaps never add up to more than the
            // width, which would push the last column onto a new line.
            double itemWidth = Math.Floor(exact * 1000.0) / 1000.0;
            // Only writes when the width is unset (NaN) or differs by more than 0.0005, so layout
            // is not disturbed by reassigning the same value.
            if (double.IsNaN(wrap.ItemWidth) || Math.Abs(wrap.ItemWidth - itemWidth) > 0.0005)
                wrap.ItemWidth = itemWidth;
        }

        private void OnPresetClick(object? sender, RoutedEventArgs e)
        {
            WorkflowAIChatViewModel? vm = _vm;
            if (vm is null || vm.IsLoading) return;
            if (sender is not Control { Tag: string id }) return;
            // Rebuilds the list and finds the card by the id in the sender's Tag, so the prompt
            // comes from the current localized strings.
            ChatPresetRow? preset = BuildPresetSuggestions().FirstOrDefault(r => r.Id == id);
            if (preset is not null) RunPreset(preset);
        }

        private void RunPreset(ChatPresetRow preset)
        {
            WorkflowAIChatViewModel? vm = _vm;
            if (vm is null || vm.IsLoading) return;
            // A blank prompt is ignored rather than sent.
            if (string.IsNullOrWhiteSpace(preset.Prompt)) return;
            vm.InputText = preset.Prompt;
            vm.Send();
        }

        /// <summary>
        /// Six fixed cards. Each has an id, a symbol name, a theme brush key, and localization keys
        /// for its title, description and prompt.
        /// </summary>
        private static IReadOnlyList<ChatPresetRow> BuildPresetSuggestions() =>
        [
            BuildPresetCard("newsletterArchive", "tray.full", "LanreraWfBlueBrush",
                "wf.template.tpl_newsletter_archive.name", "wf.template.tpl_newsletter_archive.desc", "wf.chat.preset.newsletterArchive.prompt"),
            BuildPresetCard("meetingCalendar", "calendar.badge.plus", "LanreraWfGreenBrush",
                "wf.template.tpl_meeting_calendar.name", "wf.template.tpl_meeting_calendar.desc", "wf.chat.preset.meetingCalendar.prompt"),
            BuildPresetCard("autoReply", "arrowshape.turn.up.left.fill", "LanreraWfPurpleBrush",
                "wf.template.tpl_auto_reply.name", "wf.template.tpl_auto_reply.desc", "wf.chat.preset.autoReply.prompt"),
            BuildPresetCard("dailyReport", "chart.bar.doc.horizontal", "LanreraWfOrangeBrush",
                "wf.template.tpl_daily_report.name", "wf.template.tpl_daily_report.desc", "wf.chat.preset.dailyReport.prompt"),
            BuildPresetCard("webMonitor", "antenna.radiowaves.left.and.right", "LanreraWfCyanBrush",
                "wf.template.tpl_web_monitor.name", "wf.template.tpl_web_monitor.desc", "wf.chat.preset.webMonitor.prompt"),
            BuildPresetCard("attachmentSave", "paperclip", "LanreraWfPinkBrush",
                "wf.template.tpl_attachment_save.name", "wf.template.tpl_attachment_save.desc", "wf.chat.preset.attachmentSave.prompt")
        ];

        private static ChatPresetRow BuildPresetCard(
            string id, string symbol, string brushKey, string titleKey, string subtitleKey, string promptKey)
        {
            string id0 = id;
            string symbol0 = symbol;
            string title = L(titleKey);
            string subtitle = L(subtitleKey);
            string prompt = L(promptKey);
            // Falls back to gray when the brush key is not found.
            IBrush color = ResourceKeyBrushConverter.Lookup(brushKey) ?? Brushes.Gray;
            // Tints use alpha round(255 × opacity): 0.12 gives 31, 0.18 gives 46, and 0.5 gives
            // 128, since Math.Round rounds 127.5 to the even 128.
            IBrush tile = TintBrush(brushKey, 0.12);
            IBrush bloom = TintBrush(brushKey, 0.18);
            IBrush glyph = TintBrush(brushKey, 0.5);
            return new ChatPresetRow(id0, symbol0, title, subtitle, prompt, color, tile, bloom, glyph);
        }

        private static IBrush TintBrush(string brushKey, double opacity)
        {
            // A non-solid brush or a missing key falls back to gray.
            Color c = (ResourceKeyBrushConverter.Lookup(brushKey) as ISolidColorBrush)?.Color ?? Colors.Gray;
            byte a = (byte)Math.Round(255 * opacity);
            return new SolidColorBrush(Color.FromArgb(a, c.R, c.G, c.B));
        }

        private static string L(string key) => InsightLocalizer.L(key);
        private static string L(string key, params object[] args) => InsightLocalizer.L(key, args);

        // ── Ask user card ─────────────────────────────────────────────

        private void UpdateAskUser()
        {
            ChatAskRequestRow? row = _vm?.PendingAskUserRow;
            // With no pending question, the card slides out. Clearing the request id means the
            // next question starts with fresh state.
            if (row is null)
            {
                SpringPresence.Hide(AskUserHost, AskSpring, fromBottom: true);
                _askStateRequestId = null;
                _askAutoFocusedToken = null;
                return;
            }
            // A new request id resets the selection, the custom text (set to the request's default
            // value) and the expanded full text. Redraws for the same request keep them.
            if (_askStateRequestId != row.Id)
            {
                _askStateRequestId = row.Id;
                _askSelectedId = null;
                _askSelectedIds.Clear();
                _askCustomText = row.DefaultValue;
                _askAutoFocusedToken = null;
                _askCardFullOpen = false;
                AskTextInput.Text = _askCustomText;
            }

            _askKind = row.Kind;
            AskStep.Text = row.StepText ?? string.Empty;
            AskStepBadge.IsVisible = !string.IsNullOrEmpty(row.StepText);
            AskTitle.IsVisible = string.IsNullOrEmpty(row.StepText);
            AskQuestion.Text = row.Question;
            AskCardLines.ItemsSource = row.CardLines;
            AskCardLines.IsVisible = row.HasCardLines;
            AskCardFullLabel.Text = row.CardFullLabel;
            AskCardFullText.Text = KoreanLineBreak.KeepAll(row.CardFullText ?? string.Empty);
            AskCardFullButton.IsVisible = row.HasCardFullText && !_askCardFullOpen;
            AskCardFullHost.IsVisible = row.HasCardFullText && _askCardFullOpen;

            bool isConfirm = row.Kind == "confirm";
            bool isTextInput = row.Kind == "textInput";
            bool isMultiSelect = row.Kind == "multiSelect";
            // Any kind other than these three is treated as a single-select list.
            bool isSingleSelect = !isConfirm && !isTextInput && !isMultiSelect;

            AskConfirmRow.IsVisible = isConfirm;
            AskChoices.IsVisible = isSingleSelect || isMultiSelect;
            AskChoices.ItemsSource = (isSingleSelect || isMultiSelect)
                ? BuildAskChoiceRows(row, isMultiSelect)
                : null;

            // In single select, choosing a custom-input option opens the text box inline under the
            // choices.
            bool isInlineCustom = isSingleSelect
                && (row.Choices.FirstOrDefault(c => c.Id == _askSelectedId)?.IsCustomInput) == true;
            AskTextBox.IsVisible = isTextInput || isInlineCustom;
            AskTextInput.PlaceholderText = row.Placeholder;
            AskTextBox.Margin = isInlineCustom ? new Thickness(0, 4, 0, 6) : new Thickness(0, 0, 0, 6);

            // Confirm questions use the yes/no row instead of the confirm button.
            AskConfirmButton.IsVisible = !isConfirm;
            SetAskConfirmEnabled(CanConfirmAsk(row));

            SpringPresence.Show(AskUserHost, AskSpring, fromBottom: true);
            // The token gets a ":custom" suffix for inline input, so picking a custom choice
            // focuses the box again, while repeated redraws of the same state do not.
            if (AskTextBox.IsVisible) AutoFocusOnce(row.Id + (isInlineCustom ? ":custom" : ""));
        }

        private IReadOnlyList<AskChoiceRow> BuildAskChoiceRows(
            ChatAskRequestRow row,
            bool isCheckbox)
        {
            return row.Choices.Select(c =>
            {
                // In checkbox mode, selection comes from the id set; otherwise it matches the
                // single selected id.
                bool selected = isCheckbox
                    ? _askSelectedIds.Contains(c.Id)
                    : _askSelectedId == c.Id;
                return new AskChoiceRow(c.Id, c.Label, c.Description, c.Icon, isCheckbox, selected);
            }).ToList();
        }

        private bool CanConfirmAsk(ChatAskRequestRow row) => row.Kind switch
        {
            "textInput" => !string.IsNullOrWhiteSpace(_askCustomText),
            "multiSelect" => _askSelectedIds.Count > 0,
            "confirm" => true,
            _ => SingleSelectCanConfirm(row)
        };

        private bool SingleSelectCanConfirm(ChatAskRequestRow row)
        {
            if (_askSelectedId is null) return false;
            var choice = row.Choices.FirstOrDefault(c => c.Id == _askSelectedId);
            // A normal choice is enough. A custom-input choice also needs non-blank text.
            if (choice?.IsCustomInput != true) return true;
            return !string.IsNullOrWhiteSpace(_askCustomText);
        }

        private void SetAskConfirmEnabled(bool can)
        {
            AskConfirmButton.IsEnabled = can;
            IBrush? icon = ResourceKeyBrushConverter.Lookup(can ? "LanreraAskYellowBrush" : "LanreraAskGrayBrush");
            AskConfirmGlyph.Brush = icon;
            // When enabled, the label uses the theme's AskYesTextBrush if it resolves; otherwise
            // it uses the same brush as the glyph.
            AskConfirmLabel.Foreground = can
                && this.TryFindResource("AskYesTextBrush", ActualThemeVariant, out object? key)
                && key is IBrush askYes
                    ? askYes
                    : icon;
            AskConfirmBg.Background = ResourceKeyBrushConverter.Lookup(can ? "LanreraAskYellow15Brush" : "LanreraAskGray15Brush");
        }

        private void AutoFocusOnce(string token)
        {
            if (_askAutoFocusedToken == token) return;
            _askAutoFocusedToken = token;
            // Posted at Input priority so focus happens after the current update, once the box is
            // visible. The caret then moves to the end of the text.
            Dispatcher.UIThread.Post(() =>
            {
                AskTextInput.Focus();
                AskTextInput.CaretIndex = AskTextInput.Text?.Length ?? 0;
            }, DispatcherPriority.Input);
        }

        private void OnAskChoiceClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not Control { Tag: string choiceId }) return;
            var row = _vm?.PendingAskUserRow;
            if (row is null) return;
            if (row.Kind == "multiSelect")
            {
                // Toggle: a failed Add means the id was already selected, so it is removed.
                if (!_askSelectedIds.Add(choiceId)) _askSelectedIds.Remove(choiceId);
            }
            else
            {
                _askSelectedId = choiceId;
                // Picking a non-custom choice clears any custom text so old text cannot be
                // submitted later.
                if (row.Choices.FirstOrDefault(c => c.Id == choiceId)?.IsCustomInput != true)
                {
                    _askCustomText = "";
                    AskTextInput.Text = "";
                }
            }
            UpdateAskUser();
        }

        private void OnAskCardFullClick(object? sender, RoutedEventArgs e)
        {
            _askCardFullOpen = true;
            UpdateAskUser();
        }

        /// <summary>
        /// Confirm answers go back as the strings "__confirm__:yes" or "__confirm__:no".
        /// </summary>
        private void OnAskConfirmYes(object? sender, RoutedEventArgs e) =>
            _vm?.RespondToAskUser("__confirm__:yes");

        private void OnAskConfirmNo(object? sender, RoutedEventArgs e) =>
            _vm?.RespondToAskUser("__confirm__:no");

        private void OnAskTextKeyDown(object? sender, KeyEventArgs e)
        {
            // Any Enter submits here; Shift is not checked.
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            SubmitAsk();
        }

        private void SyncAskText()
        {
            _askCustomText = AskTextInput.Text ?? "";
            var row = _vm?.PendingAskUserRow;
            // Only refreshes the confirm button, not the whole card.
            if (row is not null) SetAskConfirmEnabled(CanConfirmAsk(row));
        }

        private void OnAskConfirmSubmit(object? sender, RoutedEventArgs e) => SubmitAsk();

        private void SubmitAsk()
        {
            var row = _vm?.PendingAskUserRow;
            if (row is null) return;
            // Reads the box directly when it is shown, since the stored text may lag behind what
            // was typed.
            if (AskTextBox.IsVisible) _askCustomText = AskTextInput.Text ?? "";
            if (!CanConfirmAsk(row)) return;

            switch (row.Kind)
            {
                case "textInput":
                    SubmitText(_askCustomText);
                    break;
                case "multiSelect":
                    SubmitMultiSelect(row);
                    break;
                default:
                    SubmitSingleSelect(row);
                    break;
            }
        }

        private void SubmitText(string text)
        {
            string t = text.Trim();
            // Text that is blank after trimming is never sent. Otherwise the answer is
            // "__custom__:" plus the trimmed text.
            if (t.Length == 0) return;
            _vm?.RespondToAskUser("__custom__:" + t);
        }

        private void SubmitMultiSelect(ChatAskRequestRow row)
        {
            if (_askSelectedIds.Count == 0) return;
            // Ids follow the order of the question's choices, not click order. With choices a, b,
            // c and clicks on c then a, the answer is "__multi__:a,c".
            var ordered = row.Choices.Select(c => c.Id).Where(_askSelectedIds.Contains);
            _vm?.RespondToAskUser("__multi__:" + string.Join(",", ordered));
        }

        private void SubmitSingleSelect(ChatAskRequestRow row)
        {
            if (_askSelectedId is null) return;
            var choice = row.Choices.FirstOrDefault(c => c.Id == _askSelectedId);
            if (choice?.IsCustomInput == true)
            {
                SubmitText(_askCustomText);
                return;
            }
            // A normal single choice is answered with its bare id.
            _vm?.RespondToAskUser(_askSelectedId);
        }

        // ── Scroll management ─────────────────────────────────────

        private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
        {
            // Distance left to the bottom. With extent 1000, viewport 400 and offset 585 it is 15,
            // which is within 20, so the view stays pinned and the button hides.
            double distance = MessageScroll.Extent.Height - MessageScroll.Viewport.Height - MessageScroll.Offset.Y;
            _stickToBottom = distance <= 20;
            SetScrollToBottomVisible(!_stickToBottom);
        }

        // "맨 아래로" 버튼 — 응답(스트리밍/로딩) 중에만 등장.
        private void SetScrollToBottomVisible(bool show)
        {
            var vm = _vm;
            // Counts as streaming when streaming text is present or a reply is loading.
            bool isStreaming = vm != null && (!string.IsNullOrEmpty(vm.StreamingDisplayText) || vm.IsLoading);
            AnimateScrollToBottomButton(show && isStreaming);
        }
    }
}
