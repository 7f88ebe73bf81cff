/*
 * Maps tool-name strings to a category, a category to an icon symbol name and a hex color string,
 * and a tool name to a human-readable title. Every member is a pure static switch with no shared
 * state, so call order never matters. A caller typically gets the category with From and then
 * passes it to Icon and ColorHex; From matches exact, case-sensitive names, and any other name
 * becomes McpToolCategory.Unknown and so gets the discard-arm icon and color. LocalizedDisplayName
 * looks for a locale string first, falls back to DisplayName, and DisplayName finally falls back
 * to the raw tool name.
 */
using Lanrera.Windows.WorkflowEngine.Mcp.Tools;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// MCP 도구 이름 → 카테고리/표시 제목 매핑 (정본).
/// </summary>
public static class McpToolCategoryMap
{
    /// <summary>
    /// Returns a symbol name for the category rather than an image. Because the discard arm catches
    /// Unknown, any enum value without its own arm and any integer cast to the enum all get
    /// "wrench.fill". The discard also means the compiler won't warn when a new category is added,
    /// so a new enum member needs its own arm here, in ColorHex and in From, or it silently shows
    /// the fallback. Worked example: From("search_emails") gives MailRead, and Icon(MailRead) gives
    /// "envelope.open.fill".
    /// </summary>
    public static string Icon(McpToolCategory c) => c switch
    {
        McpToolCategory.MailRead => "envelope.open.fill",
        McpToolCategory.MailWrite => "square.and.pencil",
        McpToolCategory.MailManage => "tray.full.fill",
        McpToolCategory.Contact => "person.2.fill",
        McpToolCategory.Calendar => "calendar",
        McpToolCategory.Analysis => "chart.bar.fill",
        McpToolCategory.Workflow => "square.grid.3x3.topleft.filled",
        McpToolCategory.External => "globe",
        McpToolCategory.UserInteraction => "person.fill.questionmark",
        McpToolCategory.DataSheet => "tablecells",
        McpToolCategory.WebCrawl => "globe.badge.chevron.backward",
        McpToolCategory.FileSystem => "folder.fill",
        McpToolCategory.Automation => "gearshape.2.fill",
        McpToolCategory.Document => "doc.richtext.fill",
        McpToolCategory.Attachment => "paperclip",
        McpToolCategory.Navigation => "arrow.triangle.turn.up.right.diamond.fill",
        McpToolCategory.ConversationHistory => "text.bubble.fill",
        _ => "wrench.fill"               // Unknown
    };

    /// <summary>
    /// Each arm yields a "#RRGGBB" string with six hex digits, and the discard arm returns
    /// "#8E8E93" for Unknown and any unlisted value. The colors are not unique: MailRead and
    /// Workflow both map to "#007AFF", so UI that tells categories apart by color alone can't
    /// separate those two and has to use the icon or title as well. Worked example:
    /// From("get_execution_logs") gives Workflow, so ColorHex returns "#007AFF", the same string as
    /// for From("get_mail_overview").
    /// </summary>
    public static string ColorHex(McpToolCategory c) => c switch
    {
        McpToolCategory.MailRead => "#007AFF",
        McpToolCategory.MailWrite => "#34C759",
        McpToolCategory.MailManage => "#FF9500",
        McpToolCategory.Contact => "#5856D6",
        McpToolCategory.Calendar => "#FF2D55",
        McpToolCategory.Analysis => "#AF52DE",
        McpToolCategory.Workflow => "#007AFF",
        McpToolCategory.External => "#5AC8FA",
        McpToolCategory.UserInteraction => "#FFCC00",
        McpToolCategory.DataSheet => "#06B6D4",
        McpToolCategory.WebCrawl => "#10B981",
        McpToolCategory.FileSystem => "#F97316",
        McpToolCategory.Automation => "#6366F1",
        McpToolCategory.Document => "#8B5CF6",
        McpToolCategory.Attachment => "#EC4899",
        McpToolCategory.Navigation => "#0EA5E9",
        McpToolCategory.ConversationHistory => "#A855F7",
        _ => "#8E8E93"                   // Unknown
    };

    /// <summary>tool 이름으로 카테고리 추론 (명시 반환이 없는 경우 이름 기반 폴백).</summary>
    public static McpToolCategory From(string toolName) => toolName switch
    {
        // 메일 읽기
        "get_mail_overview" or "get_mail_details" or "get_email_by_id"
        or "get_recent_sent" or "search_emails" or "get_thread_history"
        or "get_sender_history" or "get_sender_statistics"
            => McpToolCategory.MailRead,
        // 메일 쓰기/발송
        "compose_with_ai" or "forward_email"
        or "draft_email" or "draft_reply" or "send_email" or "send_reply"
            => McpToolCategory.MailWrite,
        // 메일 관리
        "delete_emails" or "flag_email" or "archive_emails" or "mark_as_read"
            => McpToolCategory.MailManage,
        // 연락처/조직
        "get_organizations" or "search_contacts" or "get_contact_details"
        or "create_organization" or "add_organization_members"
            => McpToolCategory.Contact,
        // 캘린더
        "create_calendar_event" or "suggest_meeting_times"
        or "get_calendar_availability" or "request_calendar_access"
            => McpToolCategory.Calendar,
        // AI 분석
        "summarize_emails" or "extract_action_items" or "analyze_sender_relationship"
            => McpToolCategory.Analysis,
        // 워크플로우
        "finalize_workflow" or "execute_workflow" or "modify_workflow" or "toggle_workflow"
            or "list_workflows" or "re_execute_workflow" or "create_workflow_skeleton"
            or "add_workflow_node_config" or "suggest_workflow_change"
            or "get_execution_status"
            => McpToolCategory.Workflow,
        // 외부/알림
        "call_external_api" or "send_webhook"
            => McpToolCategory.External,
        // 사용자 상호작용
        "ask_user"
            => McpToolCategory.UserInteraction,
        // 데이터 시트
        "create_data_sheet" or "update_sheet_row" or "add_sheet_row" or "query_sheet" or "get_data_sheet" or "fill_ai_column"
            => McpToolCategory.DataSheet,
        // 웹 크롤링/검색/다운로드
        "download_web_file" or "web_search" or "crawl_to_sheet" or "crawl_web_page" or "crawl_multiple_urls"
            => McpToolCategory.WebCrawl,
        // 파일시스템
        "write_file" or "find_files" or "list_directory" or "read_file"
            => McpToolCategory.FileSystem,
        // 자동화 트리거/스케줄/대기 설정
        "set_trigger_config" or "set_wait_condition" or "set_schedule"
        or "set_drafting_preferences" or "get_automation_settings" or "manage_workflow_task"
            or "set_monitored_accounts"
            => McpToolCategory.Automation,
        // 문서 관리
        "create_document" or "delete_document" or "list_documents" or "get_document"
            => McpToolCategory.Document,
        // 첨부파일
        "list_attachments" or "save_attachment" or "search_attachments" or "extract_attachment_text"
            => McpToolCategory.Attachment,
        // Phase 48 — Runtime Context
        "get_focused_email" or "get_current_view" or "open_mail_finder" or "open_workflow" or "switch_tab"
            or "open_compose" or "send_composed_email"
            => McpToolCategory.Navigation,
        // 대화/실행 히스토리
        "search_conversations"
            => McpToolCategory.ConversationHistory,
        // 워크플로우 CRUD/메타 (Phase 17x-B)
        "validate_workflow" or "rollback_workflow" or "delete_workflow" or "rename_workflow"
        or "export_workflow" or "import_workflow" or "summarize_workflow" or "clone_workflow"
        or "get_workflow_detail" or "list_workflow_templates" or "get_workflow_metrics"
        or "list_workflow_versions"
            => McpToolCategory.Workflow,
         "get_execution_logs" => McpToolCategory.Workflow,
        // 메일 계정/CSV/통합 검색/대량/수신자/편집/시트 확장 (Phase 48-B)
        "get_email_accounts"
            => McpToolCategory.MailRead,
        "import_csv_to_sheet" or "export_sheet_to_csv"
            => McpToolCategory.DataSheet,
        "search_all"
            => McpToolCategory.Analysis,
        "send_bulk_mail"
            => McpToolCategory.MailWrite,
        "suggest_recipients"
            => McpToolCategory.Contact,
        "edit_email"
            => McpToolCategory.MailManage,
         "delete_data_sheet" or "list_data_sheets" or "delete_sheet_row"
         or "add_sheet_column" or "bulk_add_sheet_rows"
            => McpToolCategory.DataSheet,
        "find_sheet_references" or "remove_sheet_column" or "rename_sheet_column"
        or "change_sheet_column_type"
             => McpToolCategory.DataSheet,
        "add_workflow_node" or "list_workflow_edges"
        or "disconnect_workflow_nodes" or "remove_workflow_node" or "connect_workflow_nodes"
             => McpToolCategory.Workflow,
        _ => McpToolCategory.Unknown
    };

    /// <summary>로캘이 반영된 도구 표시명 (failure-panel 등 트랜스크립트 이력에서 사용).</summary>
    public static string LocalizedDisplayName(string toolName)
    {
        // The key is the fixed prefix plus the raw tool name with no case change or escaping. For
        // example, "send_email" becomes "wf.mcp.toolTitle.send_email", and "Send_Email" builds a
        // different key. If toolName is null, C# concatenation treats it as empty, so the key is
        // just the prefix; DisplayName then falls through to its discard arm.
        var key = "wf.mcp.toolTitle." + toolName;
        // The check on the next line uses string !=, which in C# compares text, not references. So
        // a lookup whose result is textually identical to the key, such as a miss that hands the
        // key back, falls back to DisplayName. Any other returned text is shown as is, even if it
        // is empty. Worked example: for "ask_user" with no translation, localized equals
        // "wf.mcp.toolTitle.ask_user", so the method returns DisplayName("ask_user"), which is
        // "Ask User".
        var localized = McpSummaryLocalizer.L(key);
        // L()가 키 자체를 반환하면 번역 없음 → DisplayName(하드코딩 폴백) 사용.
        return localized != key ? localized : DisplayName(toolName);
    }

    /// <summary>
    /// This is the hard-coded English title table and the last fallback of LocalizedDisplayName.
    /// Matching is exact and case-sensitive, and an unmatched name is returned unchanged, so
    /// "Send_Email" comes back as "Send_Email" rather than "Send Email". The titles are not built
    /// from the snake_case words and can differ a lot from them, for example "open_mail_finder"
    /// gives "Find Mail", "get_focused_email" gives "Selected Email" and "list_workflow_templates"
    /// gives "Template Gallery". New titles therefore have to be added by hand as their own arms.
    /// This table is separate from the category switch in From, so adding a tool to one does not
    /// add it to the other.
    /// </summary>
    public static string DisplayName(string toolName) => toolName switch
    {
        "get_mail_overview" => "Mail Overview",
        "get_mail_details" => "Mail Details",
        "get_email_by_id" => "Get Email by ID",
        "search_emails" => "Search Emails",
        "get_thread_history" => "Thread History",
        "get_sender_history" => "Sender History",
        "get_recent_sent" => "Recent Sent",
        "get_sender_statistics" => "Sender Statistics",
        "draft_email" => "Save Draft",
        "send_email" => "Send Email",
        "send_reply" => "Send Reply",
        "compose_with_ai" => "AI Compose",
        "forward_email" => "Forward Email",
        "archive_emails" => "Archive Emails",
        "mark_as_read" => "Mark as Read",
        "flag_email" => "Flag Email",
        "delete_emails" => "Delete Emails",
        "search_contacts" => "Search Contacts",
        "get_contact_details" => "Contact Details",
        "get_organizations" => "Get Organizations",
        "create_organization" => "Create Organization",
        "add_organization_members" => "Add Members",
        "create_calendar_event" => "Create Event",
        "get_calendar_availability" => "Get Availability",
        "suggest_meeting_times" => "Suggest Meeting Times",
        "request_calendar_access" => "Request Calendar Access",
        "summarize_emails" => "Summarize Emails",
        "extract_action_items" => "Extract Action Items",
        "analyze_sender_relationship" => "Analyze Relationship",
        "list_workflows" => "List Workflows",
        "modify_workflow" => "Modify Workflow",
        "toggle_workflow" => "Toggle Workflow",
        "execute_workflow" => "Run Workflow",
        "create_workflow_skeleton" => "Create Workflow Skeleton",
        "add_workflow_node_config" => "Add Node Config",
        "finalize_workflow" => "Validate & Activate Workflow",
        "call_external_api" => "Call External API",
        "send_webhook" => "Send Webhook",
        "re_execute_workflow" => "Re-run Workflow",
        "get_execution_status" => "Get Execution Status",
        "suggest_workflow_change" => "Suggest Improvement",
        "ask_user" => "Ask User",
        "create_data_sheet" => "Create Data Sheet",
        "get_data_sheet" => "Get Data Sheet",
        "add_sheet_row" => "Add Sheet Row",
        "update_sheet_row" => "Update Sheet Row",
        "query_sheet" => "Query Sheet",
        "crawl_web_page" => "Crawl Web Page",
        "crawl_multiple_urls" => "Crawl Multiple URLs",
        "web_search" => "Web Search",
        "download_web_file" => "Download File",
        "crawl_to_sheet" => "Crawl to Sheet",
        "list_directory" => "List Directory",
        "read_file" => "Read File",
        "write_file" => "Write File",
        "find_files" => "Find Files",
        "get_automation_settings" => "Get Automation Settings",
        "set_monitored_accounts" => "Set Monitored Accounts",
        "set_trigger_config" => "Set Trigger Config",
        "set_drafting_preferences" => "Set Drafting Preferences",
        "set_schedule" => "Set Schedule",
        "set_wait_condition" => "Set Wait Condition",
        "manage_workflow_task" => "Manage Task",
        "create_document" => "Create Document",
        "list_documents" => "List Documents",
        "get_document" => "Get Document",
        "delete_document" => "Delete Document",
        "list_attachments" => "List Attachments",
        "save_attachment" => "Save Attachment",
        "extract_attachment_text" => "Extract Attachment Text",
        "search_attachments" => "Search Attachments",
        "open_workflow" => "Open Workflow",
        "switch_tab" => "Switch Tab",
        "get_current_view" => "Get Current View",
        "open_compose" => "Open Compose",
        "open_mail_finder" => "Find Mail",
        "get_focused_email" => "Selected Email",
        "send_composed_email" => "Send Composed Email",
        "delete_workflow" => "Delete Workflow",
        "clone_workflow" => "Clone Workflow",
        "rename_workflow" => "Rename Workflow",
        "get_workflow_detail" => "Workflow Detail",
        "get_execution_logs" => "Execution Logs",
        "get_email_accounts" => "Email Accounts",
        "import_csv_to_sheet" => "Import CSV",
        "export_sheet_to_csv" => "Export CSV",
        "search_all" => "Unified Search",
        "validate_workflow" => "Validate Workflow",
        "draft_reply" => "Draft Reply",
        "summarize_workflow" => "Summarize Workflow",
        "get_workflow_metrics" => "Execution Metrics",
        "export_workflow" => "Export Workflow",
        "import_workflow" => "Import Workflow",
        "list_workflow_templates" => "Template Gallery",
        "list_workflow_versions" => "Version History",
        "rollback_workflow" => "Rollback Workflow",
        "send_bulk_mail" => "Send Bulk Mail",
        "suggest_recipients" => "Suggest Recipients",
        "edit_email" => "Edit Email",
        "delete_sheet_row" => "Delete Sheet Row",
        "delete_data_sheet" => "Delete Data Sheet",
        "list_data_sheets" => "List Data Sheets",
        "add_sheet_column" => "Add Sheet Column",
        "bulk_add_sheet_rows" => "Bulk Add Sheet Rows",
        "remove_sheet_column" => "Remove Sheet Column",
        "rename_sheet_column" => "Rename Sheet Column",
        "change_sheet_column_type" => "Change Column Type",
        "find_sheet_references" => "Find Sheet References",
        "search_conversations" => "Search Conversations",
        "add_workflow_node" => "Add Node",
        "connect_workflow_nodes" => "Connect Nodes",
        "disconnect_workflow_nodes" => "Disconnect Nodes",
        "list_workflow_edges" => "List Edges",
        "remove_workflow_node" => "Remove Node",
        _ => toolName
    };
}
