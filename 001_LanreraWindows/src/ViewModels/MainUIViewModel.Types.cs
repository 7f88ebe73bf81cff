/*
 * Declares the small value types that the main mail view model and its neighbours pass around.
 * These are nested enums for compose providers, search fields and scope, sync indicator stages,
 * keyboard panes, load-error events and action panels, plus records for an archive-undo snapshot
 * and a compose request event. NavGate turns the tutorial gate's currently allowed actions into a
 * four-flag NavGateState, and builds a new one on every read.
 */
using System;
using System.Globalization;
using System.Linq;
using Velopack;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Models;
using Serilog;

namespace Lanrera.Windows.ViewModels
{
    public partial class MainUIViewModel : ObservableObject, IDisposable, Lanrera.Windows.Core.ILogoutResettable, IMailCellHost
    {
        public enum ComposeAccountProvider
        {
            Google,
            Microsoft,
            Custom
        }

        public enum SearchFieldKind { Subject, Author, Body }

        public enum EmailSearchScope
        {
            CurrentMailbox,
            AllMail
        }

        public enum SyncIndicatorStage
        {
            None,
            HeaderSyncing,
            FolderProgress,
            IdleNew,
        }

        public enum KeyboardPane
        {
            MailList,
            Navigator,
            ReadingPane,
        }

        internal enum LoadErrorEvent
        {
            FetchSucceeded,
            FetchThrew,
            Reset,
        }

        public enum MailActionPanel
        {
            Share,
            Remind,
            Label,
        }

        public enum MailActionFallback
        {
            Focused,
            KeyboardSelection,
        }

    }

    /// <summary>
    /// Keeps the archived email together with its folder role, inbox type, earlier archived flag
    /// and index, so that all of them travel as one value.
    /// </summary>
    public sealed record UndoArchiveSnapshot(
        EmailEntity Email,
        string FolderRole,
        string InboxType,
        bool WasArchived,
        int Index);

    /// <summary>
    /// Sent as an AppEvent; Source is nullable, so a compose request does not need an existing
    /// email behind it.
    /// </summary>
    public sealed record ComposeRequested(string AccountEmail, EmailEntity? Source,
        ComposeMode Mode) : AppEvent;

    /// <summary>단계별 UI 허용 신호 묶음.</summary>
    public sealed record NavGateState(bool Mail, bool Agent, bool Network, bool Calendar);

    /// <summary>튜토리얼 단계 게이트 뷰 단축(FlowGate Current 스냅샷을 bool 로 풀어 적재).</summary>
    public static class NavGate
    {
        public static NavGateState Current
        {
            get
            {
                // This is read again on each get, so a NavGateState that a caller keeps can go
                // stale once the tutorial phase changes.
                var allowed = FlowGate.CurrentAllowedActions;
                // The Calendar flag comes from OpenOther, because no calendar-specific tutorial
                // action is checked.
                return new NavGateState(
                    allowed.Contains(TutorialUIAction.OpenMainUI),
                    allowed.Contains(TutorialUIAction.OpenAgent),
                    allowed.Contains(TutorialUIAction.OpenNetwork),
                    allowed.Contains(TutorialUIAction.OpenOther));
            }
        }

        public static string PhaseDescription => FlowGate.CurrentPhaseDescription;
    }
}
