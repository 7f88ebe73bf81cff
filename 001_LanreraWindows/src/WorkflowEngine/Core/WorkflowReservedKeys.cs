using System.Collections.Generic;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 워크플로우 런타임 공유 변수의 <b>예약 키</b> 집합 — 워크플로우 에디터 외곽 버튼(OUTPUT, 변수 추가)이
/// 정적으로 끌어오는 키와 엔진이 실행 중 만들어 내는 수명 키를 모두 모은다.
/// <para>
/// 사용자 변수가 같은 이름을 쓰면 런타임 값이 사용자 변수를 덮어쓰게 되므로
/// <see cref="IsReserved"/>가 참인 이름은 사용자 변수 이름으로 쓸 수 없다.
/// </para>
/// </summary>
public static class WorkflowReservedKeys
{
    /// <summary>
    /// 발신자 변수 지정으로 주입되는 발신자 계정 키.
    /// </summary>
    public const string AuthoredSenderAccount = "authored_sender_account";

    /// <summary>
    /// Static fields initialise in text order, so All must stay declared below SystemOutputKeys,
    /// DataSheetOutputKeys and DataNodeLoaderKeys. If it moves above them, this method sees null
    /// sets, UnionWith throws, and the type fails to initialise.
    /// </summary>
    private static HashSet<string> BuildAll()
    {
        // Comparison is ordinal and case-sensitive, so "Draft_Body" is not reserved although
        // "draft_body" is.
        HashSet<string> keys = new(WorkflowTriggerKeys.AllPlaceholderKeys, StringComparer.Ordinal);
        keys.UnionWith(SystemOutputKeys);
        keys.UnionWith(TriggerManager.PublicOutputKeys);
        keys.UnionWith(DataSheetOutputKeys);
        keys.UnionWith(DataNodeLoaderKeys);
        return keys;
    }

    /// <summary>
    /// 이름이 예약 키 집합에 들거나 예약 접두로 시작하면 참.
    /// </summary>
    public static bool IsReserved(string name)
    {
        // The prefix rule also rejects ordinary names such as "first_name" or "sheet_total". A
        // null name passes the set lookup, then throws from StartsWith.
        return All.Contains(name) || HasReservedPrefix(name);
    }

    /// <summary>
    /// <c>sheet_*</c>/<c>first_*</c>/<c>sheet_first_*</c> 접두는 "시트 조회"/"첫 번째 행" 로더의 동적 키다.
    /// </summary>
    public static bool HasReservedPrefix(string name)
    {
        // Any name starting with "sheet_first_" already matches "sheet_", so the third test never
        // changes the result.
        return name.StartsWith("sheet_", StringComparison.Ordinal)
            || name.StartsWith("first_", StringComparison.Ordinal)
            || name.StartsWith("sheet_first_", StringComparison.Ordinal);
    }

    /// <summary>
    /// 엔진이 데이터시트 쿼리 결과로 덮어쓰는 예약 키 집합 —
    /// 이 이름으로는 사용자 변수를 선언할 수 없다(선언 시 런타임 쿼리 값이 사용자 변수를 덮어쓴다).
    /// </summary>
    public static readonly IReadOnlyList<string> DataSheetOutputKeys =
    [
        "current_sheet_id",        // 시트 식별자
        "current_sheet_name",
        "sheet_column_count",
        "sheet_row_count",
        "sheet_columns",           // 시트의 컬럼 이름 목록(CSV)
        "db_rows",                 // 쿼리 행 전체(JSON)
        "db_row_count",
        "db_headers",
        "db_write_action",
        "db_write_row_count",
        "db_write_field_count",
        "db_write_path",
        "last_added_row_id",
        "last_updated_row_id",
        "datasheet_write_pending",
        "db_write_llm_calls",
        "db_autogen_schema",
        "db_sheet_unresolved",
        "db_sheet_candidates",
        "db_rejected_columns",
        "db_write_target_locked",
        "db_ambiguous_sheet_name",
        "current_row_id",
        "current_iteration_index",
        "current_iteration_total",
        "is_row_iteration",
    ];

    /// <summary>
    /// 엔진이 실행 중 쓰는 시스템 출력 키.
    /// </summary>
    private static readonly HashSet<string> SystemOutputKeys = new(StringComparer.Ordinal)
    {
        // 메시지 생성
        "composed_subject",
        "composed_body",
        "composed_recipients",
        "composed_from",
        // 임시저장
        "draft_subject",
        "draft_body",
        "draft_recipients",
        "draft_id",
        "draft_account_email",
        "auto_sent",
        "auto_sent_to",
        "multiturn_session_key",
        AuthoredSenderAccount,
        // 수신자 출처
        "composed_recipients_source",
        "composed_recipients_node",
        "composed_recipients_config_known",
        // 발송 직전 재확인
        "send_gate_reason",
        "send_gate_node",
        "send_gate_first_time",
        "send_gate_recipients",
        "first_time_approved",
        "ai_attachments_approved",
        // 첨부 선택
        "file_ai_selected_paths",
        "file_ai_selected_node",
        // 웹/브라우저 수집
        "web_rows",
        "web_db_sheet_id",
        "web_db_sheet_name",
        "web_db_row_count",
        "web_document_id",
        "web_document_title",
        "web_document_content",
        "web_total_count",
        "web_success_count",
        "web_fail_count",
        "web_content",
        "web_title",
        "web_url",
        "web_status",
        "web_status_reason",
        "web_partial_notice",
        "web_target_count",
        "web_collected_count",
        "web_depth_reached",
        "web_frontier_pending",
        "web_url_states",
        "web_more_available",
        // 일정 조회
        "availability_text",
        "availability_slots_count",
        // 캘린더 이벤트
        "calendar_event_id",
        "calendar_event_title",
        "calendar_event_start",
        "calendar_event_skipped_duplicate",
        "calendar_scheduled_start",
        "calendar_no_free_slot",
        "calendar_event_modified_existing",
        "calendar_event_created",
        "calendar_skip_reason",
        "busyness_summary",
        "calendar_modified_existing_before_after",
        "calendar_modified_existing_reason",
        // 메일 필터
        "filter_ai_prompt",
        "filter_mark_important",
        "filter_skip_to_end",
        "filter_mark_read",
        "filter_archive",
        // 일시 중단/승인
        "suspended_node_id",
        "suspended_question",
        "suspended_approval_mode",
        "suspended_timeout_hours",
        "human_approval_result",
        "approval_draft_subject",
        "approval_draft_recipients",
        "proposal_button_name",
        "proposal_button_color",
        "approval_origin_email_id",
        "approval_draft_account",
        "approval_draft_row",
        "end_type",
        "workflow_automation_type",
        // 파일 처리
        "file_result_path",
        "file_action_result",
        "file_list",
        "file_list_count",
        "file_ai_result",
        "file_result_paths",
        // 첨부 저장
        "attachment_saved_files",
        "attachment_saved_count",
        "attachment_save_dir",
        "attachment_failed_count",
        "attachment_link_download_count",
        // 메일 편집
        "mail_edit_actions",
        "mail_edit_labels",
        // 수신자 제안
        "suggested_recipients",
        "suggested_recipients_formatted",
        "suggested_recipients_count",
        // 문서 생성
        "document_id",
        "document_title",
        "document_type",
        "document_content_length",
        "document_content",
        "document_export_path",
        "document_export_format",
        // HTTP API 호출
        "api_status_code",
        "api_response_headers",
        "api_response_body",
        "api_response_json",
        "api_error_body",
        // 스케줄러
        "scheduler_mode",
        "scheduler_timeout_minutes",
        "scheduler_matched_email_id",
        "scheduler_matched_subject",
        "scheduler_matched_sender",
        "scheduler_condition_met",
        "scheduler_repeat_current",
        "scheduler_repeat_index",
        "scheduler_repeat_total",
        "scheduler_repeat_completed",
        // 반복/병렬 실행
        "iteration_completed_count",
        "iteration_error_count",
        "parallel_success_count",
        "parallel_fail_count",
        "parallel_total_count",
        // BULK_MAIL_MACHINE
        "bulk_mail_sent_count",
        "bulk_mail_fail_count",
    };

    /// <summary>
    /// 데이터 노드 로더가 공유 변수에 쓰는 키(한국어 이름과 영문 이름).
    /// </summary>
    public static readonly IReadOnlySet<string> DataNodeLoaderKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        // ── 한국어 이름
        "전체메일보관함", "전체받은메일", "전체보낸메일", "답장메일", "포워딩메일", "공유메일",
        "임시저장메일", "스레드기록", "스레드전체", "발신자대화기록", "최근답장", "최근발송",
        "조직이름", "조직도메인", "조직대화기록", "연관연락처", "상위발신자", "카테고리비중",
        "기간받은메일", "기간보낸메일", "조회기간",
        // ── 영문 이름
        "all_mail_archive", "received_mails", "sent_mails", "replied_mails", "forwarded_mails",
        "shared_mails", "draft_mails", "thread_history", "thread_full", "sender_history",
        "recent_replies", "recent_sent", "org_name", "org_domain", "org_history",
        "related_contacts", "top_senders", "category_breakdown", "period_received",
        "period_sent", "report_period",
    };

    /// <summary>
    /// 사용자 변수로 등록할 수 없는 예약 키 집합.
    /// <para>
    /// 출처 합집합:
    /// <list type="bullet">
    ///   <item><see cref="WorkflowTriggerKeys"/>의 트리거 플레이스홀더 키</item>
    ///   <item><see cref="SystemOutputKeys"/> — 실행 도중 엔진이 콘텍스트에 쓰는 고정 키와 발신자 바인딩
    ///   (<see cref="AuthoredSenderAccount"/>)</item>
    ///   <item><see cref="TriggerManager.PublicOutputKeys"/> — 예약 메일 공개 출력</item>
    ///   <item><see cref="DataSheetOutputKeys"/> — 데이터시트 쿼리 출력 노드가 쓰는 공유 변수 키</item>
    ///   <item><see cref="DataNodeLoaderKeys"/> — 데이터 노드 로더가 쓰는 키</item>
    /// </list>
    /// 동적 접두 키는 <see cref="HasReservedPrefix"/>가 따로 거른다.
    /// </para>
    /// </summary>
    public static readonly IReadOnlySet<string> All = BuildAll();
}
