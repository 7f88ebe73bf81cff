using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Lanrera.Windows.Imap;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Global manager for the Trigger primitive's input pipeline (the live mail feed). It is
/// separate from the per-run Trigger executor.
///
/// The per-mail matchers, list coercion and output-key vocabulary are centralized here.
/// A Trigger event listener acquires a handle for as long as it listens. This manager
/// holds no resource, so <see cref="CancelAsync"/> simply forgets all tracked handles.
///</summary>
public sealed class TriggerManager : INodeToolManager, IAsyncDisposable, INodeToolOutputKeys<TriggerManager>
{
  // The live-email feed is a transient event stream: a hot-inbox burst must not buffer
  // unboundedly, so the stream is bounded at 4096.
  public BackpressurePolicy StreamBackpressure => BackpressurePolicy.Bounded(4096);

  /// <summary>
  /// Guards `_liveHandles`, because AcquireAsync and CancelAsync may run concurrently.
  /// </summary>
  private readonly object _gate = new();
  /// <summary>
  /// Handles are added on acquire and only ever removed all at once by CancelAsync. Release does
  /// not remove a handle, so the list grows until a cancel or dispose.
  /// </summary>
  private readonly System.Collections.Generic.List<TriggerManagerToolHandle> _liveHandles = new();

  public System.Collections.Generic.IReadOnlyList<string> ResolveList(
      System.Collections.Generic.IReadOnlyList<string> plural, string singular)
      => TriggerConfigResolveTool.ResolveList(plural, singular);

  public System.Collections.Generic.IReadOnlyList<string> ResolveNormalizedList(
      System.Collections.Generic.IReadOnlyList<string> plural, string singular)
      => TriggerConfigResolveTool.ResolveNormalizedList(plural, singular);

  public System.Collections.Generic.IReadOnlyList<string> ResolveSeedList(
      System.Collections.Generic.IReadOnlyList<string> plural, string singular)
      => TriggerConfigResolveTool.ResolveSeedList(plural, singular);

  public bool MatchesEmailAddress(
      System.Collections.Generic.IReadOnlyList<string> targetEmails, string? senderEmail, string? accountEmail)
      => EmailAddressMatchTool.Matches(targetEmails, senderEmail, accountEmail);

  public bool MatchesAIInbox(
      System.Collections.Generic.IReadOnlyList<string> categories, string? inbox, string? action)
      => AIInboxCategoryMatchTool.Matches(categories, inbox, action);

  public bool MatchesOrganizationMember(
      System.Collections.Generic.ISet<string> memberEmails, string? senderEmail)
      => TriggerOrganizationMatchTool.MatchesMemberEmail(memberEmails, senderEmail);

  /// <summary>
  /// This variant passes `raw: false` to the shared domain matcher, while
  /// MatchesOrganizationDomainRaw passes `raw: true` with the same arguments.
  /// </summary>
  public bool MatchesOrganizationByDomain(
      System.Collections.Generic.IReadOnlyList<string> memberEmails,
      System.Collections.Generic.IReadOnlyList<string> orgNames, string? senderDomain)
      => TriggerOrganizationMatchTool.MatchesByDomain(memberEmails, orgNames, senderDomain, matchEmptyOrgName: false);

  public bool MatchesOrganizationDomainRaw(
      System.Collections.Generic.IReadOnlyList<string> memberEmails,
      System.Collections.Generic.IReadOnlyList<string> orgNames, string? senderDomain)
      => TriggerOrganizationMatchTool.MatchesByDomain(memberEmails, orgNames, senderDomain, matchEmptyOrgName: true);

  public string NormalizeWait(string? value) => TriggerWaitMailMatchTool.Normalize(value);

  public bool MatchesWaitMail(string? senderEmail, string? subject, string waitSender, string waitSubjectKeyword)
      => TriggerWaitMailMatchTool.MatchesWaitMail(senderEmail, subject, waitSender, waitSubjectKeyword);

  public string WaitMessageIdentity(string? id, long uid, string? accountEmail)
      => TriggerWaitMailMatchTool.MessageIdentity(id, uid, accountEmail);

  /// <summary>
  /// Acquires a tool handle. The Trigger event listener acquires one for as long as it
  /// listens. The handle is tracked so <see cref="CancelAsync"/> can drop live handles.
  /// </summary>
  public ValueTask<Lanrera.Windows.WorkflowEngine.Core.IToolHandle> AcquireAsync(string toolName)
  {
    // Every call creates a new handle, even for a tool name that already has one. Duplicates are
    // tracked as separate entries.
    var handle = new TriggerManagerToolHandle(toolName);
    lock (_gate)
    {
      _liveHandles.Add(handle);
    }
    // Completes synchronously, because no resource is opened.
    return new ValueTask<IToolHandle>(handle);
  }

  /// <summary>
  /// Forgets every tracked handle.
  /// </summary>
  public ValueTask CancelAsync()
  {
    lock (_gate)
    {
      // Only drops the references. Release is not called on the forgotten handles, which is
      // harmless because Release holds nothing.
      _liveHandles.Clear();
    }
    return ValueTask.CompletedTask;
  }

  /// <summary>
  /// Disposing is the same as cancelling. Calling it more than once just clears an already empty
  /// list.
  /// </summary>
  public ValueTask DisposeAsync() => CancelAsync();

  /// <summary>Keys this manager contributes to the public execution store.</summary>
  public static IReadOnlySet<string> PublicOutputKeys { get; } = new HashSet<string>(StringComparer.Ordinal)
  {
    "trigger_type",
    "trigger_target_emails",
    "trigger_organization_ids",
    "trigger_ai_categories",
    "wait_mode",
    "wait_sender",
    "wait_subject_keyword",
    "wait_condition_prompt",
    "wait_timeout_minutes",
    "trigger_node_id",
    "wait_matched_sender",
    "wait_matched_subject",
    "wait_matched_email_id",
    "wait_matched_at",
  };
}

/// <summary>
/// A trigger manager tool handle (the <see cref="Lanrera.Windows.WorkflowEngine.Core.IToolHandle"/>
/// the Trigger event listener holds while it listens). The handle is tracked
/// by <see cref="TriggerManager"/>.
/// </summary>
internal sealed class TriggerManagerToolHandle : IToolHandle
{
  public string ToolName { get; }

  internal TriggerManagerToolHandle(string toolName) { ToolName = toolName; }

  /// <summary>
  /// A no-op, so calling it zero or several times has no effect, and the handle stays in the
  /// manager's list.
  /// </summary>
  public void Release()
  {
    // No held resource.
  }
}
