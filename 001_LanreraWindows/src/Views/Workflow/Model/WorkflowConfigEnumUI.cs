/*
 * Extension methods that turn the workflow engine's configuration enums into what the settings UI
 * shows: localized labels, descriptions, examples and templates through WorkflowLocalizer.L,
 * dotted icon names, and color hex strings or brush resource keys. Each method is one switch on a
 * single enum value and reads no shared state, so the methods can be called in any order and as
 * often as needed. Most label methods fall back to the value's ToString() text for values they do
 * not name, and most Description, Example and Template methods fall back to an empty string. A few
 * two- or three-way mappings instead send every unnamed value to a fixed localized key.
 * AvailableConditions and RequiresValue tie filter fields to the conditions an editor may offer
 * and to whether a value input is needed.
 */
namespace Lanrera.Windows.Views.Workflow.Model;

using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.Views.Workflow.SettingsPanels;

/// <summary>
/// Static and non-generic because C# only allows extension methods in such a class, which lets
/// callers write value.DisplayName() or value.IconName() on any of these enums. Many overloads
/// share the names DisplayName, IconName, Description and ColorHex, and the compiler picks one by
/// the enum type of the receiver. Supporting a new enum therefore means adding another overload
/// with the same name, not a new method name.
/// </summary>
public static class WorkflowConfigEnumUI {
    /// <summary>
    /// Maps each of the three filter types to a localized label by key. The discard arm catches any
    /// value outside the three named cases, such as an integer cast to FilterType, and shows its
    /// ToString() text, which for an undefined value is the number itself, so a label is still
    /// produced instead of a blank.
    /// </summary>
    public static string DisplayName(this FilterType v) => v switch {
        FilterType.Ai    => WorkflowLocalizer.L("wf.filterType.ai"),
        FilterType.Rules => WorkflowLocalizer.L("wf.filterType.rules"),
        FilterType.Hybrid => WorkflowLocalizer.L("wf.filterType.hybrid"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Returns a dotted icon name, not localized text, and the strings are handed on unchanged.
    /// Unnamed values get a generic filter icon instead of ToString() text, so every call yields
    /// one of the four names written here.
    /// </summary>
    public static string IconName(this FilterType v) => v switch {
        FilterType.Ai     => "brain",
        FilterType.Rules  => "list.bullet.rectangle",
        FilterType.Hybrid => "sparkles.rectangle.stack",
        _ => "line.3.horizontal.decrease.circle",
    };

    /// <summary>
    /// Labels the thirteen filter fields, and AvailableConditions below groups the same thirteen by
    /// the kind of data they hold. A field given a label here but left out of that switch would
    /// reach its default arm and get only a single default condition, so the two switches need to
    /// name the same fields.
    /// </summary>
    public static string DisplayName(this FilterField v) => v switch {
        FilterField.Subject        => WorkflowLocalizer.L("wf.filterField.subject"),
        FilterField.Body           => WorkflowLocalizer.L("wf.filterField.body"),
        FilterField.SenderEmail    => WorkflowLocalizer.L("wf.filterField.senderEmail"),
        FilterField.SenderName     => WorkflowLocalizer.L("wf.filterField.senderName"),
        FilterField.SenderDomain   => WorkflowLocalizer.L("wf.filterField.senderDomain"),
        FilterField.RecipientEmail => WorkflowLocalizer.L("wf.filterField.recipientEmail"),
        FilterField.CcEmail        => WorkflowLocalizer.L("wf.filterField.ccEmail"),
        FilterField.HasAttachment  => WorkflowLocalizer.L("wf.filterField.hasAttachment"),
        FilterField.AttachmentName => WorkflowLocalizer.L("wf.filterField.attachmentName"),
        FilterField.MailDate       => WorkflowLocalizer.L("wf.filterField.mailDate"),
        FilterField.ThreadCount    => WorkflowLocalizer.L("wf.filterField.threadCount"),
        FilterField.IsReply        => WorkflowLocalizer.L("wf.filterField.isReply"),
        FilterField.IsForward      => WorkflowLocalizer.L("wf.filterField.isForward"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Chooses the comparison conditions a field supports by its kind of data: the eight text-like
    /// fields, AttachmentName included, get seven string comparisons; the three flags
    /// HasAttachment, IsReply and IsForward get only IsTrue and IsFalse; MailDate gets four date
    /// conditions; ThreadCount gets five numeric ones. Equals is the only condition in two groups,
    /// text and ThreadCount, so the four groups hold seventeen distinct conditions. Each call
    /// builds a fresh array from the collection expression, in the order written. An unnamed field
    /// gets a one-element array holding default(FilterCondition), the enum's zero value, not an
    /// empty array.
    /// </summary>
    public static FilterCondition[] AvailableConditions(this FilterField v) => v switch {
        FilterField.Subject or FilterField.Body or FilterField.SenderEmail
        or FilterField.SenderName or FilterField.SenderDomain
        or FilterField.RecipientEmail or FilterField.CcEmail or FilterField.AttachmentName =>
            [FilterCondition.Contains, FilterCondition.NotContains, FilterCondition.Equals, FilterCondition.NotEquals,
                FilterCondition.StartsWith, FilterCondition.EndsWith, FilterCondition.Regex],
        FilterField.HasAttachment or FilterField.IsReply or FilterField.IsForward =>
            [FilterCondition.IsTrue, FilterCondition.IsFalse],
        FilterField.MailDate =>
            [FilterCondition.Before, FilterCondition.After, FilterCondition.Between, FilterCondition.WithinDays],
        FilterField.ThreadCount =>
            [FilterCondition.Equals, FilterCondition.GreaterThan, FilterCondition.LessThan, FilterCondition.GreaterOrEqual,
                FilterCondition.LessOrEqual],
        _ => [default],
    };

    /// <summary>
    /// Labels all seventeen conditions that AvailableConditions hands out, listed in the same
    /// groups: string comparisons, numeric comparisons, the two flag tests and the date conditions.
    /// Each key is the condition name with a lower-case first letter under the wf.filterCondition
    /// prefix; any value not named here shows its ToString() text.
    /// </summary>
    public static string DisplayName(this FilterCondition v) => v switch {
        FilterCondition.Contains     => WorkflowLocalizer.L("wf.filterCondition.contains"),
        FilterCondition.NotContains  => WorkflowLocalizer.L("wf.filterCondition.notContains"),
        FilterCondition.Equals       => WorkflowLocalizer.L("wf.filterCondition.equals"),
        FilterCondition.NotEquals    => WorkflowLocalizer.L("wf.filterCondition.notEquals"),
        FilterCondition.StartsWith   => WorkflowLocalizer.L("wf.filterCondition.startsWith"),
        FilterCondition.EndsWith     => WorkflowLocalizer.L("wf.filterCondition.endsWith"),
        FilterCondition.Regex        => WorkflowLocalizer.L("wf.filterCondition.regex"),
        FilterCondition.GreaterThan  => WorkflowLocalizer.L("wf.filterCondition.greaterThan"),
        FilterCondition.LessThan     => WorkflowLocalizer.L("wf.filterCondition.lessThan"),
        FilterCondition.GreaterOrEqual => WorkflowLocalizer.L("wf.filterCondition.greaterOrEqual"),
        FilterCondition.LessOrEqual  => WorkflowLocalizer.L("wf.filterCondition.lessOrEqual"),
        FilterCondition.IsTrue       => WorkflowLocalizer.L("wf.filterCondition.isTrue"),
        FilterCondition.IsFalse      => WorkflowLocalizer.L("wf.filterCondition.isFalse"),
        FilterCondition.Before       => WorkflowLocalizer.L("wf.filterCondition.before"),
        FilterCondition.After        => WorkflowLocalizer.L("wf.filterCondition.after"),
        FilterCondition.Between      => WorkflowLocalizer.L("wf.filterCondition.between"),
        FilterCondition.WithinDays   => WorkflowLocalizer.L("wf.filterCondition.withinDays"),
        _ => v.ToString(),
    };

    /// <summary>
    /// True for every condition except IsTrue and IsFalse, which are exactly the two conditions
    /// AvailableConditions offers for the flag fields, so a flag test needs no extra input. Traced:
    /// Contains gives true, WithinDays gives true, IsFalse gives false. Because the test is a
    /// negated pattern, any other value, including one cast from a number, also gives true; only
    /// these two values can ever return false. The method tells whether a value is needed, not how
    /// many.
    /// </summary>
    public static bool RequiresValue(this FilterCondition v) => v is not (FilterCondition.IsTrue or FilterCondition.IsFalse);

    /// <summary>
    /// Only DateRange and YearMonth are matched by name. Every other value, a cast number included,
    /// takes the recent-days label from the discard arm, so unlike most methods here this one has
    /// no ToString() fallback and always returns one of three localized labels.
    /// </summary>
    public static string DisplayName(this MailQueryRangeMode v) => v switch {
        MailQueryRangeMode.DateRange => WorkflowLocalizer.L("wf.module.action.mailQuery.mode.dateRange"),
        MailQueryRangeMode.YearMonth => WorkflowLocalizer.L("wf.module.action.mailQuery.mode.yearMonth"),
        _ => WorkflowLocalizer.L("wf.module.action.mailQuery.mode.recentDays"),
    };

    /// <summary>
    /// KeepNew and KeepExisting have labels of their own, and the discard arm gives the keep-both
    /// label to every other value. IconName just below follows the same split, so the label and the
    /// icon for a given value always come from matching branches.
    /// </summary>
    public static string DisplayName(this CalendarConflictPolicy v) => v switch {
        CalendarConflictPolicy.KeepNew      => WorkflowLocalizer.L("wf.calendarConflictPolicy.keepNew"),
        CalendarConflictPolicy.KeepExisting => WorkflowLocalizer.L("wf.calendarConflictPolicy.keepExisting"),
        _                                   => WorkflowLocalizer.L("wf.calendarConflictPolicy.keepBoth"),
    };

    /// <summary>
    /// Three icon names in the same split as DisplayName above: KeepNew and KeepExisting by name,
    /// every other value to the swap icon through the discard arm.
    /// </summary>
    public static string IconName(this CalendarConflictPolicy v) => v switch {
        CalendarConflictPolicy.KeepNew      => "plus.circle",
        CalendarConflictPolicy.KeepExisting => "lock.circle",
        _                                   => "rectangle.2.swap",
    };

    public static string Description(this CalendarConflictPolicy v) => v switch {
        CalendarConflictPolicy.KeepExisting => WorkflowLocalizer.L("wf.calendarConflictPolicy.desc.keepExisting"),
        _                                   => WorkflowLocalizer.L("wf.calendarConflictPolicy.desc.keepBoth"),
    };

    /// <summary>
    /// Two-way mapping: Compose is matched by name and every other value gets the standalone label.
    /// IconName and Description for this enum make the same split, so a value not named as Compose
    /// appears as standalone in the label, the icon and the description alike.
    /// </summary>
    public static string DisplayName(this RecipientSuggestionMode v) => v switch {
        RecipientSuggestionMode.Compose => WorkflowLocalizer.L("wf.recipientSuggestionMode.compose"),
        _                               => WorkflowLocalizer.L("wf.recipientSuggestionMode.standalone"),
    };

    /// <summary>
    /// Same split as DisplayName: Compose gets the compose icon, everything else the standalone
    /// one.
    /// </summary>
    public static string IconName(this RecipientSuggestionMode v) => v switch {
        RecipientSuggestionMode.Compose => "rectangle.and.pencil.and.ellipsis",
        _                               => "doc.text.magnifyingglass",
    };

    public static string Description(this RecipientSuggestionMode v) => v switch {
        RecipientSuggestionMode.Compose => WorkflowLocalizer.L("wf.recipientSuggestionMode.desc.compose"),
        _                               => WorkflowLocalizer.L("wf.recipientSuggestionMode.desc.standalone"),
    };

    /// <summary>
    /// Labels the two logic operators by key; a value other than And or Or shows its ToString()
    /// text.
    /// </summary>
    public static string DisplayName(this FilterLogicOperator v) => v switch {
        FilterLogicOperator.And => WorkflowLocalizer.L("wf.filterLogic.and"),
        FilterLogicOperator.Or  => WorkflowLocalizer.L("wf.filterLogic.or"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Labels the two pass actions ContinueFlow and MarkImportant; any other value falls back to
    /// its ToString() text.
    /// </summary>
    public static string DisplayName(this FilterPassAction v) => v switch {
        FilterPassAction.ContinueFlow  => WorkflowLocalizer.L("wf.filterPassAction.continueFlow"),
        FilterPassAction.MarkImportant => WorkflowLocalizer.L("wf.filterPassAction.markImportant"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Labels the four fail actions; MarkRead and Archive use keys of their own here even though
    /// MailEditActionType further down has members with the same names, because each enum has its
    /// own key prefix.
    /// </summary>
    public static string DisplayName(this FilterFailAction v) => v switch {
        FilterFailAction.Stop      => WorkflowLocalizer.L("wf.filterFailAction.stop"),
        FilterFailAction.SkipToEnd => WorkflowLocalizer.L("wf.filterFailAction.skipToEnd"),
        FilterFailAction.MarkRead  => WorkflowLocalizer.L("wf.filterFailAction.markRead"),
        FilterFailAction.Archive   => WorkflowLocalizer.L("wf.filterFailAction.archive"),
        _ => v.ToString(),
    };

    /// <summary>
    /// These keys sit under the compose.mode prefix rather than the wf. prefix used by most methods
    /// in this class, so the labels come from those entries of the localizer's key set.
    /// </summary>
    public static string DisplayName(this ComposeMailMode v) => v switch {
        ComposeMailMode.Ai     => WorkflowLocalizer.L("compose.mode.ai"),
        ComposeMailMode.Manual => WorkflowLocalizer.L("compose.mode.manual"),
        _                      => v.ToString(),
    };

    /// <summary>
    /// Needs no switch: it upper-cases the member name with invariant casing, so a member named
    /// Post would show as POST. Invariant casing keeps the result the same whatever the current
    /// culture, where culture-aware upper-casing can change letters such as i. Every value, a cast
    /// number included, yields text this way.
    /// </summary>
    public static string DisplayName(this ApiHttpMethod v) => v.ToString().ToUpperInvariant();

    /// <summary>
    /// Returns fixed English strings that do not go through WorkflowLocalizer.L, so these labels
    /// read the same in every UI language. The FormUrlEncoded label is the lower-case media-type
    /// spelling rather than a spaced phrase like the others.
    /// </summary>
    public static string DisplayName(this ApiBodyType v) => v switch {
        ApiBodyType.None           => "None",
        ApiBodyType.Json           => "JSON",
        ApiBodyType.FormData       => "Form Data",
        ApiBodyType.FormUrlEncoded => "x-www-form-urlencoded",
        ApiBodyType.Raw            => "Raw",
        ApiBodyType.Binary         => "Binary",
        _ => v.ToString(),
    };

    /// <summary>
    /// Labels the five data types String, Number, Boolean, Array and Object through localized keys;
    /// anything else shows its ToString() text.
    /// </summary>
    public static string DisplayName(this ApiDataType v) => v switch {
        ApiDataType.String  => WorkflowLocalizer.L("wf.apiDataType.string"),
        ApiDataType.Number  => WorkflowLocalizer.L("wf.apiDataType.number"),
        ApiDataType.Boolean => WorkflowLocalizer.L("wf.apiDataType.boolean"),
        ApiDataType.Array   => WorkflowLocalizer.L("wf.apiDataType.array"),
        ApiDataType.Object  => WorkflowLocalizer.L("wf.apiDataType.object"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Labels the seven authentication kinds. Keys follow the member names with a lower-case first
    /// letter, except OAuth2, whose key is spelled oauth2 all in lower case, so the key string and
    /// not the member name must match the localizer's entry.
    /// </summary>
    public static string DisplayName(this ApiAuthType v) => v switch {
        ApiAuthType.None           => WorkflowLocalizer.L("wf.apiAuthType.none"),
        ApiAuthType.BearerToken    => WorkflowLocalizer.L("wf.apiAuthType.bearerToken"),
        ApiAuthType.BasicAuth      => WorkflowLocalizer.L("wf.apiAuthType.basicAuth"),
        ApiAuthType.ApiKey         => WorkflowLocalizer.L("wf.apiAuthType.apiKey"),
        ApiAuthType.OAuth2         => WorkflowLocalizer.L("wf.apiAuthType.oauth2"),
        ApiAuthType.LanreraSession    => WorkflowLocalizer.L("wf.apiAuthType.lanreraSession"),
        ApiAuthType.LanreraMailAccess => WorkflowLocalizer.L("wf.apiAuthType.lanreraMailAccess"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Icon names for the same seven kinds; an unnamed value gets a generic shield icon instead of
    /// ToString() text, so every call yields one of eight names.
    /// </summary>
    public static string IconName(this ApiAuthType v) => v switch {
        ApiAuthType.None           => "lock.open",
        ApiAuthType.BearerToken    => "key.fill",
        ApiAuthType.BasicAuth      => "person.badge.key.fill",
        ApiAuthType.ApiKey         => "key.horizontal.fill",
        ApiAuthType.OAuth2         => "person.badge.shield.checkmark.fill",
        ApiAuthType.LanreraSession    => "person.crop.circle.badge.checkmark",
        ApiAuthType.LanreraMailAccess => "envelope.badge.shield.half.filled",
        _                          => "lock.shield",
    };

    /// <summary>
    /// Labels the two merge modes EachArrival and WaitAll; other values show ToString() text.
    /// </summary>
    public static string DisplayName(this MergeMode v) => v switch {
        MergeMode.EachArrival => WorkflowLocalizer.L("wf.mergeMode.eachArrival"),
        MergeMode.WaitAll     => WorkflowLocalizer.L("wf.mergeMode.waitAll"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Returns the localized explanation for each named merge mode. Unnamed values get an empty
    /// string rather than ToString() text, so a caller can test for empty to leave out the
    /// description.
    /// </summary>
    public static string Description(this MergeMode v) => v switch {
        MergeMode.EachArrival => WorkflowLocalizer.L("wf.mergeMode.desc.eachArrival"),
        MergeMode.WaitAll     => WorkflowLocalizer.L("wf.mergeMode.desc.waitAll"),
        _ => "",
    };

    /// <summary>
    /// Labels the four calendar providers by key; the CalDav key is written all in lower case as
    /// caldav.
    /// </summary>
    public static string DisplayName(this CalendarProvider v) => v switch {
        CalendarProvider.Apple   => WorkflowLocalizer.L("wf.calendarProvider.apple"),
        CalendarProvider.Google  => WorkflowLocalizer.L("wf.calendarProvider.google"),
        CalendarProvider.Outlook => WorkflowLocalizer.L("wf.calendarProvider.outlook"),
        CalendarProvider.CalDav  => WorkflowLocalizer.L("wf.calendarProvider.caldav"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Icon names for the four providers, with a plain calendar icon for anything else.
    /// </summary>
    public static string IconName(this CalendarProvider v) => v switch {
        CalendarProvider.Apple   => "apple.logo",
        CalendarProvider.Google  => "g.circle.fill",
        CalendarProvider.Outlook => "envelope.fill",
        CalendarProvider.CalDav  => "server.rack",
        _ => "calendar",
    };

    /// <summary>
    /// Labels the three calendar actions CreateEvent, BusyBasedSchedule and CheckAvailability;
    /// other values show ToString() text.
    /// </summary>
    public static string DisplayName(this CalendarActionType v) => v switch {
        CalendarActionType.CreateEvent       => WorkflowLocalizer.L("wf.calendarActionType.createEvent"),
        CalendarActionType.BusyBasedSchedule => WorkflowLocalizer.L("wf.calendarActionType.busyBasedSchedule"),
        CalendarActionType.CheckAvailability => WorkflowLocalizer.L("wf.calendarActionType.checkAvailability"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Icon names for the three calendar actions, using the same generic calendar icon as
    /// CalendarProvider.IconName for any unnamed value.
    /// </summary>
    public static string IconName(this CalendarActionType v) => v switch {
        CalendarActionType.CreateEvent       => "calendar.badge.plus",
        CalendarActionType.BusyBasedSchedule => "chart.bar.fill",
        CalendarActionType.CheckAvailability => "clock.badge.checkmark",
        _ => "calendar",
    };

    /// <summary>
    /// Labels the four suggestion types Smart, History, Context and Hybrid. The same four are named
    /// in IconName and Description below, each with its own fallback.
    /// </summary>
    public static string DisplayName(this RecipientSuggestionType v) => v switch {
        RecipientSuggestionType.Smart   => WorkflowLocalizer.L("wf.recipientSuggestionType.smart"),
        RecipientSuggestionType.History => WorkflowLocalizer.L("wf.recipientSuggestionType.history"),
        RecipientSuggestionType.Context => WorkflowLocalizer.L("wf.recipientSuggestionType.context"),
        RecipientSuggestionType.Hybrid  => WorkflowLocalizer.L("wf.recipientSuggestionType.hybrid"),
        _ => v.ToString(),
    };

    /// <summary>
    /// An unnamed suggestion type gets a generic people icon rather than ToString() text.
    /// </summary>
    public static string IconName(this RecipientSuggestionType v) => v switch {
        RecipientSuggestionType.Smart   => "brain.head.profile",
        RecipientSuggestionType.History => "clock.arrow.circlepath",
        RecipientSuggestionType.Context => "text.magnifyingglass",
        RecipientSuggestionType.Hybrid  => "arrow.triangle.merge",
        _ => "person.2",
    };

    /// <summary>
    /// Localized explanations for the four suggestion types under a desc sub-key; any other value
    /// gives an empty string.
    /// </summary>
    public static string Description(this RecipientSuggestionType v) => v switch {
        RecipientSuggestionType.Smart   => WorkflowLocalizer.L("wf.recipientSuggestionType.desc.smart"),
        RecipientSuggestionType.History => WorkflowLocalizer.L("wf.recipientSuggestionType.desc.history"),
        RecipientSuggestionType.Context => WorkflowLocalizer.L("wf.recipientSuggestionType.desc.context"),
        RecipientSuggestionType.Hybrid  => WorkflowLocalizer.L("wf.recipientSuggestionType.desc.hybrid"),
        _ => "",
    };

    /// <summary>
    /// Labels the four ways of ranking suggested recipients; other values show ToString() text.
    /// </summary>
    public static string DisplayName(this RecipientPriorityCriteria v) => v switch {
        RecipientPriorityCriteria.Relevance  => WorkflowLocalizer.L("wf.recipientPriority.relevance"),
        RecipientPriorityCriteria.Frequency  => WorkflowLocalizer.L("wf.recipientPriority.frequency"),
        RecipientPriorityCriteria.Recency    => WorkflowLocalizer.L("wf.recipientPriority.recency"),
        RecipientPriorityCriteria.Importance => WorkflowLocalizer.L("wf.recipientPriority.importance"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Labels the four output formats for recipient suggestions, from EmailOnly up to Organized;
    /// other values show ToString() text.
    /// </summary>
    public static string DisplayName(this RecipientOutputFormat v) => v switch {
        RecipientOutputFormat.EmailOnly     => WorkflowLocalizer.L("wf.recipientOutputFormat.emailOnly"),
        RecipientOutputFormat.NameAndEmail  => WorkflowLocalizer.L("wf.recipientOutputFormat.nameAndEmail"),
        RecipientOutputFormat.Full          => WorkflowLocalizer.L("wf.recipientOutputFormat.full"),
        RecipientOutputFormat.Organized     => WorkflowLocalizer.L("wf.recipientOutputFormat.organized"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Labels the eight report ranges: three calendar periods, four rolling day counts and All.
    /// Each key repeats the member name with a lower-case first letter, so Last7Days maps to
    /// last7Days.
    /// </summary>
    public static string DisplayName(this ScheduleReportRange v) => v switch {
        ScheduleReportRange.ThisWeek    => WorkflowLocalizer.L("wf.scheduleReportRange.thisWeek"),
        ScheduleReportRange.ThisMonth   => WorkflowLocalizer.L("wf.scheduleReportRange.thisMonth"),
        ScheduleReportRange.ThisQuarter => WorkflowLocalizer.L("wf.scheduleReportRange.thisQuarter"),
        ScheduleReportRange.Last7Days   => WorkflowLocalizer.L("wf.scheduleReportRange.last7Days"),
        ScheduleReportRange.Last14Days  => WorkflowLocalizer.L("wf.scheduleReportRange.last14Days"),
        ScheduleReportRange.Last30Days  => WorkflowLocalizer.L("wf.scheduleReportRange.last30Days"),
        ScheduleReportRange.Last90Days  => WorkflowLocalizer.L("wf.scheduleReportRange.last90Days"),
        ScheduleReportRange.All         => WorkflowLocalizer.L("wf.scheduleReportRange.all"),
        _ => v.ToString(),
    };

    /// <summary>
    /// SizeRange and AiJudge have their own icons, while All has no arm here and gets the paperclip
    /// icon from the discard arm, the same icon any unnamed value receives.
    /// </summary>
    public static string IconName(this AttachmentCondition v) => v switch {
        AttachmentCondition.SizeRange => "scalemass",
        AttachmentCondition.AiJudge   => "sparkles",
        _                             => "paperclip",
    };

    /// <summary>
    /// Labels the three attachment conditions, All among them; other values show ToString() text.
    /// </summary>
    public static string DisplayName(this AttachmentCondition v) => v switch {
        AttachmentCondition.All       => WorkflowLocalizer.L("wf.attachmentCondition.all"),
        AttachmentCondition.SizeRange => WorkflowLocalizer.L("wf.attachmentCondition.sizeRange"),
        AttachmentCondition.AiJudge   => WorkflowLocalizer.L("wf.attachmentCondition.aiJudge"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Labels the five folder rules, from Flat through ByContent; other values show ToString()
    /// text.
    /// </summary>
    public static string DisplayName(this AttachmentFolderRule v) => v switch {
        AttachmentFolderRule.Flat          => WorkflowLocalizer.L("wf.attachmentFolderRule.flat"),
        AttachmentFolderRule.ByDate        => WorkflowLocalizer.L("wf.attachmentFolderRule.byDate"),
        AttachmentFolderRule.BySender      => WorkflowLocalizer.L("wf.attachmentFolderRule.bySender"),
        AttachmentFolderRule.BySenderAndDate => WorkflowLocalizer.L("wf.attachmentFolderRule.bySenderAndDate"),
        AttachmentFolderRule.ByContent     => WorkflowLocalizer.L("wf.attachmentFolderRule.byContent"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Gives a localized sample for each folder rule under an example sub-key, paired one-to-one
    /// with the five labels above; an unnamed rule gets an empty string so no sample is shown.
    /// </summary>
    public static string Example(this AttachmentFolderRule v) => v switch {
        AttachmentFolderRule.Flat           => WorkflowLocalizer.L("wf.attachmentFolderRule.example.flat"),
        AttachmentFolderRule.ByDate         => WorkflowLocalizer.L("wf.attachmentFolderRule.example.byDate"),
        AttachmentFolderRule.BySender       => WorkflowLocalizer.L("wf.attachmentFolderRule.example.bySender"),
        AttachmentFolderRule.BySenderAndDate => WorkflowLocalizer.L("wf.attachmentFolderRule.example.bySenderAndDate"),
        AttachmentFolderRule.ByContent      => WorkflowLocalizer.L("wf.attachmentFolderRule.example.byContent"),
        _ => "",
    };

    /// <summary>
    /// Labels the two filename modes Pattern and AiSuggest; other values show ToString() text.
    /// </summary>
    public static string DisplayName(this AttachmentFilenameMode v) => v switch {
        AttachmentFilenameMode.Pattern   => WorkflowLocalizer.L("wf.attachmentFilenameMode.pattern"),
        AttachmentFilenameMode.AiSuggest => WorkflowLocalizer.L("wf.attachmentFilenameMode.aiSuggest"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Labels the four merge sensitivity levels, Off, Loose, Normal and Strict; other values show
    /// ToString() text.
    /// </summary>
    public static string DisplayName(this AttachmentFolderMergeSensitivity v) => v switch {
        AttachmentFolderMergeSensitivity.Off    => WorkflowLocalizer.L("wf.attachmentFolderMergeSensitivity.off"),
        AttachmentFolderMergeSensitivity.Loose  => WorkflowLocalizer.L("wf.attachmentFolderMergeSensitivity.loose"),
        AttachmentFolderMergeSensitivity.Normal => WorkflowLocalizer.L("wf.attachmentFolderMergeSensitivity.normal"),
        AttachmentFolderMergeSensitivity.Strict => WorkflowLocalizer.L("wf.attachmentFolderMergeSensitivity.strict"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Labels the four export formats through localized keys under wf.documentExport.format, unlike
    /// ApiBodyType whose labels are fixed text.
    /// </summary>
    public static string DisplayName(this WorkflowDocumentExportFormat v) => v switch {
        WorkflowDocumentExportFormat.Markdown => WorkflowLocalizer.L("wf.documentExport.format.markdown"),
        WorkflowDocumentExportFormat.Txt      => WorkflowLocalizer.L("wf.documentExport.format.txt"),
        WorkflowDocumentExportFormat.Pdf      => WorkflowLocalizer.L("wf.documentExport.format.pdf"),
        WorkflowDocumentExportFormat.Docx     => WorkflowLocalizer.L("wf.documentExport.format.docx"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Labels the six file actions, from Copy through ListDir; other values show ToString() text.
    /// </summary>
    public static string DisplayName(this FileActionType v) => v switch {
        FileActionType.Copy      => WorkflowLocalizer.L("wf.fileAction.copy"),
        FileActionType.Move      => WorkflowLocalizer.L("wf.fileAction.move"),
        FileActionType.Rename    => WorkflowLocalizer.L("wf.fileAction.rename"),
        FileActionType.Delete    => WorkflowLocalizer.L("wf.fileAction.delete"),
        FileActionType.CreateDir => WorkflowLocalizer.L("wf.fileAction.createDir"),
        FileActionType.ListDir   => WorkflowLocalizer.L("wf.fileAction.listDir"),
        _ => v.ToString(),
    };

    /// <summary>
    /// ListDir and the discard arm both return the folder icon, so an unnamed action looks the same
    /// as ListDir in the icon while its label still differs.
    /// </summary>
    public static string IconName(this FileActionType v) => v switch {
        FileActionType.Copy      => "doc.on.doc",
        FileActionType.Move      => "arrow.right.doc.on.clipboard",
        FileActionType.Rename    => "pencil.line",
        FileActionType.Delete    => "trash",
        FileActionType.CreateDir => "folder.badge.plus",
        FileActionType.ListDir   => "folder",
        _ => "folder",
    };

    /// <summary>
    /// Labels the three load modes ReadOnly, LoadIntoWorkflow and ReadAndTransform; other values
    /// show ToString() text.
    /// </summary>
    public static string DisplayName(this FileLoadMode v) => v switch {
        FileLoadMode.ReadOnly          => WorkflowLocalizer.L("wf.fileLoadMode.readOnly"),
        FileLoadMode.LoadIntoWorkflow  => WorkflowLocalizer.L("wf.fileLoadMode.loadIntoWorkflow"),
        FileLoadMode.ReadAndTransform  => WorkflowLocalizer.L("wf.fileLoadMode.readAndTransform"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Localized explanations for the three load modes; any other value gives an empty string.
    /// </summary>
    public static string Description(this FileLoadMode v) => v switch {
        FileLoadMode.ReadOnly         => WorkflowLocalizer.L("wf.fileLoadMode.desc.readOnly"),
        FileLoadMode.LoadIntoWorkflow => WorkflowLocalizer.L("wf.fileLoadMode.desc.loadIntoWorkflow"),
        FileLoadMode.ReadAndTransform => WorkflowLocalizer.L("wf.fileLoadMode.desc.readAndTransform"),
        _ => "",
    };

    /// <summary>
    /// Icon names for the three load modes, with a plain document icon for anything else.
    /// </summary>
    public static string IconName(this FileLoadMode v) => v switch {
        FileLoadMode.ReadOnly         => "eye",
        FileLoadMode.LoadIntoWorkflow => "arrow.right.circle",
        FileLoadMode.ReadAndTransform => "sparkles",
        _ => "doc",
    };

    /// <summary>
    /// Labels the five search locations, four fixed folders plus Custom; other values show
    /// ToString() text.
    /// </summary>
    public static string DisplayName(this FileSearchDir v) => v switch {
        FileSearchDir.Desktop   => WorkflowLocalizer.L("wf.fileSearchDir.desktop"),
        FileSearchDir.Documents => WorkflowLocalizer.L("wf.fileSearchDir.documents"),
        FileSearchDir.Downloads => WorkflowLocalizer.L("wf.fileSearchDir.downloads"),
        FileSearchDir.Home      => WorkflowLocalizer.L("wf.fileSearchDir.home"),
        FileSearchDir.Custom    => WorkflowLocalizer.L("wf.fileSearchDir.custom"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Icon names for the five locations; an unnamed value gets the folder icon, which none of the
    /// five named locations uses.
    /// </summary>
    public static string IconName(this FileSearchDir v) => v switch {
        FileSearchDir.Desktop   => "desktopcomputer",
        FileSearchDir.Documents => "doc",
        FileSearchDir.Downloads => "arrow.down.circle",
        FileSearchDir.Home      => "house",
        FileSearchDir.Custom    => "folder.badge.gearshape",
        _ => "folder",
    };

    /// <summary>
    /// Labels single and multiple selection; other values show ToString() text.
    /// </summary>
    public static string DisplayName(this FileSelectMode v) => v switch {
        FileSelectMode.Single => WorkflowLocalizer.L("wf.fileSelect.single"),
        FileSelectMode.Multi  => WorkflowLocalizer.L("wf.fileSelect.multi"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Single and the discard arm share the plain document icon, so only Multi looks different.
    /// </summary>
    public static string IconName(this FileSelectMode v) => v switch {
        FileSelectMode.Single => "doc",
        FileSelectMode.Multi  => "doc.on.doc",
        _ => "doc",
    };

    /// <summary>
    /// FileTypeGroup is written with its full namespace because it lives in the engine's Core
    /// namespace, which the using directives at the top of the file do not import.
    /// </summary>
    public static string DisplayName(this Lanrera.Windows.WorkflowEngine.Core.FileTypeGroup v) => v switch {
        Lanrera.Windows.WorkflowEngine.Core.FileTypeGroup.Image        => WorkflowLocalizer.L("wf.fileTypeGroup.image"),
        Lanrera.Windows.WorkflowEngine.Core.FileTypeGroup.Document     => WorkflowLocalizer.L("wf.fileTypeGroup.document"),
        Lanrera.Windows.WorkflowEngine.Core.FileTypeGroup.Presentation => WorkflowLocalizer.L("wf.fileTypeGroup.presentation"),
        Lanrera.Windows.WorkflowEngine.Core.FileTypeGroup.Spreadsheet  => WorkflowLocalizer.L("wf.fileTypeGroup.spreadsheet"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Icon names for the four file type groups, again fully qualified, with a plain document icon
    /// for anything else.
    /// </summary>
    public static string IconName(this Lanrera.Windows.WorkflowEngine.Core.FileTypeGroup v) => v switch {
        Lanrera.Windows.WorkflowEngine.Core.FileTypeGroup.Image        => "photo",
        Lanrera.Windows.WorkflowEngine.Core.FileTypeGroup.Document     => "doc.text",
        Lanrera.Windows.WorkflowEngine.Core.FileTypeGroup.Presentation => "rectangle.on.rectangle",
        Lanrera.Windows.WorkflowEngine.Core.FileTypeGroup.Spreadsheet  => "tablecells",
        _ => "doc",
    };

    /// <summary>
    /// Labels the seven mail edit actions, including pairs of opposites such as MarkRead and
    /// MarkUnread or Archive and Unarchive; other values show ToString() text.
    /// </summary>
    public static string DisplayName(this MailEditActionType v) => v switch {
        MailEditActionType.MarkRead      => WorkflowLocalizer.L("wf.mailEditAction.markRead"),
        MailEditActionType.MarkUnread    => WorkflowLocalizer.L("wf.mailEditAction.markUnread"),
        MailEditActionType.Archive       => WorkflowLocalizer.L("wf.mailEditAction.archive"),
        MailEditActionType.Unarchive     => WorkflowLocalizer.L("wf.mailEditAction.unarchive"),
        MailEditActionType.MoveToTrash   => WorkflowLocalizer.L("wf.mailEditAction.moveToTrash"),
        MailEditActionType.MarkImportant => WorkflowLocalizer.L("wf.mailEditAction.markImportant"),
        MailEditActionType.MarkSpam      => WorkflowLocalizer.L("wf.mailEditAction.markSpam"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Icon names for the seven edit actions, with a plain envelope for any unnamed value.
    /// </summary>
    public static string IconName(this MailEditActionType v) => v switch {
        MailEditActionType.MarkRead      => "envelope.open",
        MailEditActionType.MarkUnread    => "envelope.badge",
        MailEditActionType.Archive       => "archivebox",
        MailEditActionType.Unarchive     => "tray.and.arrow.up",
        MailEditActionType.MoveToTrash   => "trash",
        MailEditActionType.MarkImportant => "star.fill",
        MailEditActionType.MarkSpam      => "xmark.bin.fill",
        _ => "envelope",
    };

    /// <summary>
    /// Labels the two watermark positions Prepend and Append; other values show ToString() text.
    /// </summary>
    public static string DisplayName(this WatermarkPosition v) => v switch {
        WatermarkPosition.Prepend => WorkflowLocalizer.L("wf.watermarkPosition.prepend"),
        WatermarkPosition.Append  => WorkflowLocalizer.L("wf.watermarkPosition.append"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Labels the two body edit modes Watermark and AiRework; other values show ToString() text.
    /// </summary>
    public static string DisplayName(this MailEditBodyMode v) => v switch {
        MailEditBodyMode.Watermark => WorkflowLocalizer.L("wf.mailEditBodyMode.watermark"),
        MailEditBodyMode.AiRework  => WorkflowLocalizer.L("wf.mailEditBodyMode.aiRework"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Labels the five watermark presets; Template below maps the same five to their template text.
    /// </summary>
    public static string DisplayName(this WatermarkPreset v) => v switch {
        WatermarkPreset.Source         => WorkflowLocalizer.L("wf.watermarkPreset.source"),
        WatermarkPreset.AutoProcessed  => WorkflowLocalizer.L("wf.watermarkPreset.autoProcessed"),
        WatermarkPreset.Timestamp      => WorkflowLocalizer.L("wf.watermarkPreset.timestamp"),
        WatermarkPreset.Confidential   => WorkflowLocalizer.L("wf.watermarkPreset.confidential"),
        WatermarkPreset.ForwardNotice  => WorkflowLocalizer.L("wf.watermarkPreset.forwardNotice"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Returns the localized template text of a preset by adding a template suffix to that preset's
    /// label key. An unnamed preset yields string.Empty, so the caller gets no template text
    /// instead of a member name.
    /// </summary>
    public static string Template(this WatermarkPreset v) => v switch {
        WatermarkPreset.Source         => WorkflowLocalizer.L("wf.watermarkPreset.source.template"),
        WatermarkPreset.AutoProcessed  => WorkflowLocalizer.L("wf.watermarkPreset.autoProcessed.template"),
        WatermarkPreset.Timestamp      => WorkflowLocalizer.L("wf.watermarkPreset.timestamp.template"),
        WatermarkPreset.Confidential   => WorkflowLocalizer.L("wf.watermarkPreset.confidential.template"),
        WatermarkPreset.ForwardNotice  => WorkflowLocalizer.L("wf.watermarkPreset.forwardNotice.template"),
        _ => string.Empty,
    };

    /// <summary>
    /// Labels the two mail edit modes Classify and Edit; other values show ToString() text.
    /// </summary>
    public static string DisplayName(this MailEditMode v) => v switch {
        MailEditMode.Classify => WorkflowLocalizer.L("wf.mailEditMode.classify"),
        MailEditMode.Edit     => WorkflowLocalizer.L("wf.mailEditMode.edit"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Labels the three workflow document types Report, TaskStatus and File; other values show
    /// ToString() text.
    /// </summary>
    public static string DisplayName(this WorkflowDocumentType v) => v switch {
        WorkflowDocumentType.Report     => WorkflowLocalizer.L("wf.workflowDocument.type.report"),
        WorkflowDocumentType.TaskStatus => WorkflowLocalizer.L("wf.workflowDocument.type.taskStatus"),
        WorkflowDocumentType.File       => WorkflowLocalizer.L("wf.workflowDocument.type.file"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Icon names for the three document types, with a plain document icon for anything else.
    /// </summary>
    public static string IconName(this WorkflowDocumentType v) => v switch {
        WorkflowDocumentType.Report     => "doc.text.fill",
        WorkflowDocumentType.TaskStatus => "checklist",
        WorkflowDocumentType.File       => "folder.fill",
        _ => "doc",
    };

    /// <summary>
    /// Labels the six column types. IconName, ColorHex and ColorKey below name the same six, so a
    /// column's label, icon and colors all come from parallel switches.
    /// </summary>
    public static string DisplayName(this DataSheetColumnType v) => v switch {
        DataSheetColumnType.Text   => WorkflowLocalizer.L("wf.dataSheet.columnType.text"),
        DataSheetColumnType.Email  => WorkflowLocalizer.L("wf.dataSheet.columnType.email"),
        DataSheetColumnType.Status => WorkflowLocalizer.L("wf.dataSheet.columnType.status"),
        DataSheetColumnType.Number => WorkflowLocalizer.L("wf.dataSheet.columnType.number"),
        DataSheetColumnType.Date   => WorkflowLocalizer.L("wf.dataSheet.columnType.date"),
        DataSheetColumnType.Url    => WorkflowLocalizer.L("wf.dataSheet.columnType.url"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Icon names for the six column types; Text and unnamed values share the textformat icon.
    /// </summary>
    public static string IconName(this DataSheetColumnType v) => v switch {
        DataSheetColumnType.Text   => "textformat",
        DataSheetColumnType.Email  => "envelope",
        DataSheetColumnType.Status => "circle.badge.checkmark",
        DataSheetColumnType.Number => "number",
        DataSheetColumnType.Date   => "calendar",
        DataSheetColumnType.Url    => "link",
        _ => "textformat",
    };

    /// <summary>
    /// Returns a six-digit hex color string in the form #RRGGBB for each column type; Text and
    /// unnamed values share the same value.
    /// </summary>
    public static string ColorHex(this DataSheetColumnType v) => v switch {
        DataSheetColumnType.Text   => "#8E8E93",
        DataSheetColumnType.Email  => "#0088FF",
        DataSheetColumnType.Status => "#FF8D28",
        DataSheetColumnType.Number => "#CB30E0",
        DataSheetColumnType.Date   => "#34C759",
        DataSheetColumnType.Url    => "#00C0E8",
        _ => "#8E8E93",
    };

    /// <summary>
    /// Returns a brush resource key instead of a hex string, as a second way of coloring the same
    /// column types. Text has no arm here and takes the label brush key from the discard arm, as
    /// any unnamed value does.
    /// </summary>
    public static string ColorKey(this DataSheetColumnType v) => v switch {
        DataSheetColumnType.Email  => "LanreraSystemBlueBrush",
        DataSheetColumnType.Status => "LanreraSystemOrangeBrush",
        DataSheetColumnType.Number => "LanreraSystemPurpleBrush",
        DataSheetColumnType.Date   => "LanreraSystemGreenBrush",
        DataSheetColumnType.Url    => "LanreraSystemCyanBrush",
        _ => "LanreraSystemLabelBrush",
    };

    /// <summary>
    /// Labels the two sheet modes Read and Write; other values show ToString() text.
    /// </summary>
    public static string DisplayName(this DataSheetMode v) => v switch {
        DataSheetMode.Read  => WorkflowLocalizer.L("wf.dataSheet.mode.read"),
        DataSheetMode.Write => WorkflowLocalizer.L("wf.dataSheet.mode.write"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Icon names for the two sheet modes, with a table icon for anything else.
    /// </summary>
    public static string IconName(this DataSheetMode v) => v switch {
        DataSheetMode.Read  => "eye",
        DataSheetMode.Write => "pencil",
        _ => "tablecells",
    };

    /// <summary>
    /// Localized explanations for the two sheet modes; any other value gives an empty string.
    /// </summary>
    public static string Description(this DataSheetMode v) => v switch {
        DataSheetMode.Read  => WorkflowLocalizer.L("wf.dataSheet.mode.desc.read"),
        DataSheetMode.Write => WorkflowLocalizer.L("wf.dataSheet.mode.desc.write"),
        _ => "",
    };

    /// <summary>
    /// Hex colors for Read and Write, with a third value for anything else, so an unnamed mode is
    /// drawn in a color neither named mode uses.
    /// </summary>
    public static string ColorHex(this DataSheetMode v) => v switch {
        DataSheetMode.Read  => "#33C759",
        DataSheetMode.Write => "#F97316",
        _ => "#06B6D4",
    };

    /// <summary>
    /// Labels the two write modes AddRow and UpdateField; other values show ToString() text.
    /// </summary>
    public static string DisplayName(this DataSheetWriteMode v) => v switch {
        DataSheetWriteMode.AddRow      => WorkflowLocalizer.L("wf.dataSheet.writeMode.addRow"),
        DataSheetWriteMode.UpdateField => WorkflowLocalizer.L("wf.dataSheet.writeMode.updateField"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Icon names for the two write modes; an unnamed value gets the plain pencil icon, which
    /// neither named mode uses.
    /// </summary>
    public static string IconName(this DataSheetWriteMode v) => v switch {
        DataSheetWriteMode.AddRow      => "text.badge.plus",
        DataSheetWriteMode.UpdateField => "pencil.line",
        _ => "pencil",
    };

    /// <summary>
    /// Localized explanations for the two write modes; any other value gives an empty string.
    /// </summary>
    public static string Description(this DataSheetWriteMode v) => v switch {
        DataSheetWriteMode.AddRow      => WorkflowLocalizer.L("wf.dataSheet.writeMode.desc.addRow"),
        DataSheetWriteMode.UpdateField => WorkflowLocalizer.L("wf.dataSheet.writeMode.desc.updateField"),
        _ => "",
    };

    /// <summary>
    /// Labels the three read scopes All, Filtered and Latest; other values show ToString() text.
    /// </summary>
    public static string DisplayName(this DataSheetReadScope v) => v switch {
        DataSheetReadScope.All      => WorkflowLocalizer.L("wf.dataSheet.readScope.all"),
        DataSheetReadScope.Filtered => WorkflowLocalizer.L("wf.dataSheet.readScope.filtered"),
        DataSheetReadScope.Latest   => WorkflowLocalizer.L("wf.dataSheet.readScope.latest"),
        _ => v.ToString(),
    };

    /// <summary>
    /// All and the discard arm share the bullet list icon, so an unnamed scope looks like All in
    /// the icon.
    /// </summary>
    public static string IconName(this DataSheetReadScope v) => v switch {
        DataSheetReadScope.All      => "list.bullet",
        DataSheetReadScope.Filtered => "line.3.horizontal.decrease",
        DataSheetReadScope.Latest   => "clock",
        _ => "list.bullet",
    };

    /// <summary>
    /// Localized explanations for the three read scopes; any other value gives an empty string.
    /// </summary>
    public static string Description(this DataSheetReadScope v) => v switch {
        DataSheetReadScope.All      => WorkflowLocalizer.L("wf.dataSheet.readScope.desc.all"),
        DataSheetReadScope.Filtered => WorkflowLocalizer.L("wf.dataSheet.readScope.desc.filtered"),
        DataSheetReadScope.Latest   => WorkflowLocalizer.L("wf.dataSheet.readScope.desc.latest"),
        _ => "",
    };

    /// <summary>
    /// The Binding role uses the key ending in readBind rather than one spelled after the member
    /// name, so renaming the member does not change which localized entry is shown.
    /// </summary>
    public static string DisplayName(this DataSheetNodeRole v) => v switch {
        DataSheetNodeRole.Standard => WorkflowLocalizer.L("wf.dataSheet.nodeRole.standard"),
        DataSheetNodeRole.Loop     => WorkflowLocalizer.L("wf.dataSheet.nodeRole.loop"),
        DataSheetNodeRole.Binding  => WorkflowLocalizer.L("wf.dataSheet.nodeRole.readBind"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Labels the eight sheet actions. The CSV keys spell CSV in capitals while the members use
    /// Csv, so the key text must be kept as written to match the localizer.
    /// </summary>
    public static string DisplayName(this DataSheetAction v) => v switch {
        DataSheetAction.SaveToSheet   => WorkflowLocalizer.L("wf.dataSheet.action.saveToSheet"),
        DataSheetAction.ReadFromSheet => WorkflowLocalizer.L("wf.dataSheet.action.readFromSheet"),
        DataSheetAction.UpdateSheet   => WorkflowLocalizer.L("wf.dataSheet.action.updateSheet"),
        DataSheetAction.Create        => WorkflowLocalizer.L("wf.dataSheet.action.create"),
        DataSheetAction.AddRow        => WorkflowLocalizer.L("wf.dataSheet.action.addRow"),
        DataSheetAction.UpdateRow     => WorkflowLocalizer.L("wf.dataSheet.action.updateRow"),
        DataSheetAction.ImportCsv     => WorkflowLocalizer.L("wf.dataSheet.action.importCSV"),
        DataSheetAction.ExportCsv     => WorkflowLocalizer.L("wf.dataSheet.action.exportCSV"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Labels the seven tracking statuses, from Pending through NoResponse; IconName and ColorHex
    /// below name the same seven.
    /// </summary>
    public static string DisplayName(this MailTrackingStatus v) => v switch {
        MailTrackingStatus.Pending    => WorkflowLocalizer.L("wf.dataSheet.mailStatus.pending"),
        MailTrackingStatus.Sent       => WorkflowLocalizer.L("wf.dataSheet.mailStatus.sent"),
        MailTrackingStatus.Delivered  => WorkflowLocalizer.L("wf.dataSheet.mailStatus.delivered"),
        MailTrackingStatus.Opened     => WorkflowLocalizer.L("wf.dataSheet.mailStatus.opened"),
        MailTrackingStatus.Replied    => WorkflowLocalizer.L("wf.dataSheet.mailStatus.replied"),
        MailTrackingStatus.Bounced    => WorkflowLocalizer.L("wf.dataSheet.mailStatus.bounced"),
        MailTrackingStatus.NoResponse => WorkflowLocalizer.L("wf.dataSheet.mailStatus.noResponse"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Icon names for the seven statuses, with a plain circle for any unnamed value.
    /// </summary>
    public static string IconName(this MailTrackingStatus v) => v switch {
        MailTrackingStatus.Pending    => "clock",
        MailTrackingStatus.Sent       => "paperplane.fill",
        MailTrackingStatus.Delivered  => "checkmark",
        MailTrackingStatus.Opened     => "envelope.open.fill",
        MailTrackingStatus.Replied    => "arrowshape.turn.up.left.fill",
        MailTrackingStatus.Bounced    => "exclamationmark.triangle.fill",
        MailTrackingStatus.NoResponse => "questionmark.circle",
        _ => "circle",
    };

    /// <summary>
    /// Six-digit hex colors for the seven statuses; Pending and unnamed values share the same
    /// value.
    /// </summary>
    public static string ColorHex(this MailTrackingStatus v) => v switch {
        MailTrackingStatus.Pending    => "#8E8E93",
        MailTrackingStatus.Sent       => "#0A84FF",
        MailTrackingStatus.Delivered  => "#34C759",
        MailTrackingStatus.Opened     => "#5E5CE6",
        MailTrackingStatus.Replied    => "#30D158",
        MailTrackingStatus.Bounced    => "#FF453A",
        MailTrackingStatus.NoResponse => "#FF9F0A",
        _ => "#8E8E93",
    };

    /// <summary>
    /// Labels the four crawl modes. The URL modes use keys spelled singleURL and multipleURLs, with
    /// URL in capitals unlike the member names.
    /// </summary>
    public static string DisplayName(this WebCrawlMode v) => v switch {
        WebCrawlMode.SingleUrl     => WorkflowLocalizer.L("wf.webCrawl.mode.singleURL"),
        WebCrawlMode.MultipleUrls  => WorkflowLocalizer.L("wf.webCrawl.mode.multipleURLs"),
        WebCrawlMode.Search        => WorkflowLocalizer.L("wf.webCrawl.mode.search"),
        WebCrawlMode.DownloadFile  => WorkflowLocalizer.L("wf.webCrawl.mode.downloadFile"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Icon names for the four crawl modes, with a globe for any unnamed value.
    /// </summary>
    public static string IconName(this WebCrawlMode v) => v switch {
        WebCrawlMode.SingleUrl    => "link",
        WebCrawlMode.MultipleUrls => "list.bullet",
        WebCrawlMode.Search       => "magnifyingglass",
        WebCrawlMode.DownloadFile => "arrow.down.circle",
        _ => "globe",
    };

    /// <summary>
    /// Labels the five extraction modes, from CssSelector through Attachments; other values show
    /// ToString() text.
    /// </summary>
    public static string DisplayName(this WebExtractMode v) => v switch {
        WebExtractMode.CssSelector   => WorkflowLocalizer.L("wf.webCrawl.extractMode.cssSelector"),
        WebExtractMode.FullText      => WorkflowLocalizer.L("wf.webCrawl.extractMode.fullText"),
        WebExtractMode.AiExtract     => WorkflowLocalizer.L("wf.webCrawl.extractMode.aiExtract"),
        WebExtractMode.Links         => WorkflowLocalizer.L("wf.webCrawl.extractMode.links"),
        WebExtractMode.Attachments   => WorkflowLocalizer.L("wf.webCrawl.extractMode.attachments"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Labels the two crawl output targets Document and Database; other values show ToString()
    /// text.
    /// </summary>
    public static string DisplayName(this WebCrawlOutputMode v) => v switch {
        WebCrawlOutputMode.Document => WorkflowLocalizer.L("wf.webCrawl.outputMode.document"),
        WebCrawlOutputMode.Database => WorkflowLocalizer.L("wf.webCrawl.outputMode.database"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Labels the five download filters, All and four file categories; other values show ToString()
    /// text.
    /// </summary>
    public static string DisplayName(this WebSearchDownloadFilter v) => v switch {
        WebSearchDownloadFilter.All       => WorkflowLocalizer.L("wf.webCrawl.downloadFilter.all"),
        WebSearchDownloadFilter.Pdf       => WorkflowLocalizer.L("wf.webCrawl.downloadFilter.pdf"),
        WebSearchDownloadFilter.Images    => WorkflowLocalizer.L("wf.webCrawl.downloadFilter.images"),
        WebSearchDownloadFilter.Documents => WorkflowLocalizer.L("wf.webCrawl.downloadFilter.documents"),
        WebSearchDownloadFilter.Archives  => WorkflowLocalizer.L("wf.webCrawl.downloadFilter.archives"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Labels the day, week and month buckets for mail trends, using keys under the mailAgg action
    /// prefix that the dimension and metric labels below share.
    /// </summary>
    public static string DisplayName(this MailTrendBucket v) => v switch {
        MailTrendBucket.Day   => WorkflowLocalizer.L("wf.module.action.mailAgg.bucket.day"),
        MailTrendBucket.Week  => WorkflowLocalizer.L("wf.module.action.mailAgg.bucket.week"),
        MailTrendBucket.Month => WorkflowLocalizer.L("wf.module.action.mailAgg.bucket.month"),
        _ => v.ToString(),
    };

    /// <summary>
    /// Labels the three trend dimensions Total, Sender and Domain; other values show ToString()
    /// text.
    /// </summary>
    public static string DisplayName(this MailTrendDimension v) => v switch {
        MailTrendDimension.Total  => WorkflowLocalizer.L("wf.module.action.mailAgg.dimension.total"),
        MailTrendDimension.Sender => WorkflowLocalizer.L("wf.module.action.mailAgg.dimension.sender"),
        MailTrendDimension.Domain => WorkflowLocalizer.L("wf.module.action.mailAgg.dimension.domain"),
        _ => v.ToString(),
    };

    /// <summary>
    /// The two rate metrics use keys ending in unread and attach rather than the full member names,
    /// so the key text must stay as written.
    /// </summary>
    public static string DisplayName(this MailTrendMetric v) => v switch {
        MailTrendMetric.Count      => WorkflowLocalizer.L("wf.module.action.mailAgg.metric.count"),
        MailTrendMetric.UnreadRate => WorkflowLocalizer.L("wf.module.action.mailAgg.metric.unread"),
        MailTrendMetric.AttachRate => WorkflowLocalizer.L("wf.module.action.mailAgg.metric.attach"),
        _ => v.ToString(),
    };

    /// <summary>
    /// HumanApprovalMode is fully qualified because, like FileTypeGroup, it comes from the engine's
    /// Core namespace, which the using directives do not import.
    /// </summary>
    public static string DisplayName(this Lanrera.Windows.WorkflowEngine.Core.HumanApprovalMode v) => v switch {
        Lanrera.Windows.WorkflowEngine.Core.HumanApprovalMode.DraftReview   => WorkflowLocalizer.L("wf.settings.humanApproval.draftReview"),
        Lanrera.Windows.WorkflowEngine.Core.HumanApprovalMode.AiProposal    => WorkflowLocalizer.L("wf.settings.humanApproval.aiProposal"),
        _ => v.ToString(),
    };
}
