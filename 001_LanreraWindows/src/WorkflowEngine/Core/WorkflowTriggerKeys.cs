/*
 * Maps each trigger field to a placeholder key in five languages (ko, en, fr, es, ja), then
 * flattens those tables so that a key written in any language, or a legacy alias, resolves to its
 * field. The static fields build on each other while the type initializes: KeyToField reads
 * PerLanguage and EnglishAliases, AllPlaceholderKeys reads KeyToField, and ContextIndependentKeys
 * reads ContextIndependentFields. Static initializers run in textual order, so each source must
 * stay declared above the field that consumes it, or the consumer would read null during
 * initialization. Keys returns an empty set for a language code missing from the table. All
 * lookups use the dictionaries' default comparison, which is ordinal and case-sensitive.
 */
namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Per-language trigger placeholder keys for the rule editor; the keys of every language are also accepted as input.
/// </summary>
public static class WorkflowTriggerKeys
{
    /// <summary>language code → field → display key.</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<WorkflowTriggerField, string>> PerLanguage =
        new Dictionary<string, IReadOnlyDictionary<WorkflowTriggerField, string>>
        {
            ["ko"] = new Dictionary<WorkflowTriggerField, string>
            {
                [WorkflowTriggerField.FullMail] = "전체메일",
                [WorkflowTriggerField.Subject] = "제목",
                [WorkflowTriggerField.Body] = "본문",
                [WorkflowTriggerField.BodyText] = "본문텍스트",
                [WorkflowTriggerField.Summary] = "요약",
                [WorkflowTriggerField.ReceivedDate] = "수신날짜",
                [WorkflowTriggerField.ReceivedTime] = "수신시간",
                [WorkflowTriggerField.MailId] = "메일ID",
                [WorkflowTriggerField.SenderEmail] = "발신자이메일",
                [WorkflowTriggerField.SenderName] = "발신자이름",
                [WorkflowTriggerField.SenderDomain] = "발신자도메인",
                [WorkflowTriggerField.SenderDisplay] = "발신자표시명",
                [WorkflowTriggerField.RecipientEmail] = "수신자이메일",
                [WorkflowTriggerField.RecipientName] = "수신자이름",
                [WorkflowTriggerField.Cc] = "참조",
                [WorkflowTriggerField.Bcc] = "숨은참조",
                [WorkflowTriggerField.AllRecipients] = "전체수신자",
                [WorkflowTriggerField.CleanSubject] = "깨끗한제목",
                [WorkflowTriggerField.Today] = "오늘날짜",
                [WorkflowTriggerField.CurrentTime] = "현재시간",
                [WorkflowTriggerField.CurrentDateTime] = "현재날짜시간",
                [WorkflowTriggerField.MyEmail] = "내이메일",
                [WorkflowTriggerField.MyName] = "내이름",
                [WorkflowTriggerField.AttachmentNames] = "첨부파일목록",
                [WorkflowTriggerField.AttachmentCount] = "첨부파일수",
                [WorkflowTriggerField.HasAttachment] = "첨부파일여부",
            },
            ["en"] = new Dictionary<WorkflowTriggerField, string>
            {
                [WorkflowTriggerField.FullMail] = "full_mail",
                [WorkflowTriggerField.Subject] = "subject",
                [WorkflowTriggerField.Body] = "body",
                [WorkflowTriggerField.BodyText] = "body_text",
                [WorkflowTriggerField.Summary] = "summary",
                [WorkflowTriggerField.ReceivedDate] = "received_date",
                [WorkflowTriggerField.ReceivedTime] = "received_time",
                [WorkflowTriggerField.MailId] = "mail_id",
                [WorkflowTriggerField.SenderEmail] = "sender_email",
                [WorkflowTriggerField.SenderName] = "sender_name",
                [WorkflowTriggerField.SenderDomain] = "sender_domain",
                [WorkflowTriggerField.SenderDisplay] = "sender_display",
                [WorkflowTriggerField.RecipientEmail] = "recipient_email",
                [WorkflowTriggerField.RecipientName] = "recipient_name",
                [WorkflowTriggerField.Cc] = "cc",
                [WorkflowTriggerField.Bcc] = "bcc",
                [WorkflowTriggerField.AllRecipients] = "all_recipients",
                [WorkflowTriggerField.CleanSubject] = "clean_subject",
                [WorkflowTriggerField.Today] = "today",
                [WorkflowTriggerField.CurrentTime] = "current_time",
                [WorkflowTriggerField.CurrentDateTime] = "current_datetime",
                [WorkflowTriggerField.MyEmail] = "my_email",
                [WorkflowTriggerField.MyName] = "my_name",
                [WorkflowTriggerField.AttachmentNames] = "attachment_names",
                [WorkflowTriggerField.AttachmentCount] = "attachment_count",
                [WorkflowTriggerField.HasAttachment] = "has_attachment",
            },
            ["fr"] = new Dictionary<WorkflowTriggerField, string>
            {
                [WorkflowTriggerField.FullMail] = "message_complet",
                [WorkflowTriggerField.Subject] = "sujet",
                [WorkflowTriggerField.Body] = "corps",
                [WorkflowTriggerField.BodyText] = "corps_texte",
                [WorkflowTriggerField.Summary] = "resume",
                [WorkflowTriggerField.ReceivedDate] = "date_reception",
                [WorkflowTriggerField.ReceivedTime] = "heure_reception",
                [WorkflowTriggerField.MailId] = "id_message",
                [WorkflowTriggerField.SenderEmail] = "email_expediteur",
                [WorkflowTriggerField.SenderName] = "nom_expediteur",
                [WorkflowTriggerField.SenderDomain] = "domaine_expediteur",
                [WorkflowTriggerField.SenderDisplay] = "affichage_expediteur",
                [WorkflowTriggerField.RecipientEmail] = "email_destinataire",
                [WorkflowTriggerField.RecipientName] = "nom_destinataire",
                [WorkflowTriggerField.Cc] = "cc_fr",
                [WorkflowTriggerField.Bcc] = "cci",
                [WorkflowTriggerField.AllRecipients] = "tous_destinataires",
                [WorkflowTriggerField.CleanSubject] = "sujet_propre",
                [WorkflowTriggerField.Today] = "aujourdhui",
                [WorkflowTriggerField.CurrentTime] = "heure_actuelle",
                [WorkflowTriggerField.CurrentDateTime] = "datetime_actuel",
                [WorkflowTriggerField.MyEmail] = "mon_email",
                [WorkflowTriggerField.MyName] = "mon_nom",
                [WorkflowTriggerField.AttachmentNames] = "noms_pieces_jointes",
                [WorkflowTriggerField.AttachmentCount] = "nombre_pieces_jointes",
                [WorkflowTriggerField.HasAttachment] = "a_piece_jointe",
            },
            ["es"] = new Dictionary<WorkflowTriggerField, string>
            {
                [WorkflowTriggerField.FullMail] = "mensaje_completo",
                [WorkflowTriggerField.Subject] = "asunto",
                [WorkflowTriggerField.Body] = "cuerpo",
                [WorkflowTriggerField.BodyText] = "cuerpo_texto",
                [WorkflowTriggerField.Summary] = "resumen",
                [WorkflowTriggerField.ReceivedDate] = "fecha_recepcion",
                [WorkflowTriggerField.ReceivedTime] = "hora_recepcion",
                [WorkflowTriggerField.MailId] = "id_mensaje",
                [WorkflowTriggerField.SenderEmail] = "email_remitente",
                [WorkflowTriggerField.SenderName] = "nombre_remitente",
                [WorkflowTriggerField.SenderDomain] = "dominio_remitente",
                [WorkflowTriggerField.SenderDisplay] = "mostrar_remitente",
                [WorkflowTriggerField.RecipientEmail] = "email_destinatario",
                [WorkflowTriggerField.RecipientName] = "nombre_destinatario",
                [WorkflowTriggerField.Cc] = "cc_es",
                [WorkflowTriggerField.Bcc] = "cco",
                [WorkflowTriggerField.AllRecipients] = "todos_destinatarios",
                [WorkflowTriggerField.CleanSubject] = "asunto_limpio",
                [WorkflowTriggerField.Today] = "hoy",
                [WorkflowTriggerField.CurrentTime] = "hora_actual",
                [WorkflowTriggerField.CurrentDateTime] = "fechahora_actual",
                [WorkflowTriggerField.MyEmail] = "mi_email",
                [WorkflowTriggerField.MyName] = "mi_nombre",
                [WorkflowTriggerField.AttachmentNames] = "nombres_adjuntos",
                [WorkflowTriggerField.AttachmentCount] = "cantidad_adjuntos",
                [WorkflowTriggerField.HasAttachment] = "tiene_adjunto",
            },
            ["ja"] = new Dictionary<WorkflowTriggerField, string>
            {
                [WorkflowTriggerField.FullMail] = "メール全文",
                [WorkflowTriggerField.Subject] = "件名",
                [WorkflowTriggerField.Body] = "本文",
                [WorkflowTriggerField.BodyText] = "本文テキスト",
                [WorkflowTriggerField.Summary] = "要約",
                [WorkflowTriggerField.ReceivedDate] = "受信日",
                [WorkflowTriggerField.ReceivedTime] = "受信時刻",
                [WorkflowTriggerField.MailId] = "メールID",
                [WorkflowTriggerField.SenderEmail] = "送信者メール",
                [WorkflowTriggerField.SenderName] = "送信者名",
                [WorkflowTriggerField.SenderDomain] = "送信者ドメイン",
                [WorkflowTriggerField.SenderDisplay] = "送信者表示名",
                [WorkflowTriggerField.RecipientEmail] = "受信者メール",
                [WorkflowTriggerField.RecipientName] = "受信者名",
                [WorkflowTriggerField.Cc] = "CC",
                [WorkflowTriggerField.Bcc] = "BCC",
                [WorkflowTriggerField.AllRecipients] = "全受信者",
                [WorkflowTriggerField.CleanSubject] = "クリーン件名",
                [WorkflowTriggerField.Today] = "今日",
                [WorkflowTriggerField.CurrentTime] = "現在時刻",
                [WorkflowTriggerField.CurrentDateTime] = "現在日時",
                [WorkflowTriggerField.MyEmail] = "マイメール",
                [WorkflowTriggerField.MyName] = "マイ名前",
                [WorkflowTriggerField.AttachmentNames] = "添付ファイル一覧",
                [WorkflowTriggerField.AttachmentCount] = "添付ファイル数",
                [WorkflowTriggerField.HasAttachment] = "添付有無",
            },
        };

    /// <summary>레거시 영어 별칭.</summary>
    public static readonly IReadOnlyDictionary<string, WorkflowTriggerField> EnglishAliases =
        new Dictionary<string, WorkflowTriggerField>
        {
            ["email_subject"] = WorkflowTriggerField.Subject,
        };

    /// <summary>모든 언어의 모든 키 평탄 맵. 별칭은 본어와 같은 필드를 승계.</summary>
    public static readonly IReadOnlyDictionary<string, WorkflowTriggerField> KeyToField = BuildKeyToField();
    /// <summary>
    /// Holds every key of KeyToField, language keys and aliases alike. Membership is ordinal and
    /// case-sensitive, so the en key "cc" and the ja key "CC" are separate entries, and "Cc"
    /// matches neither. It must stay below KeyToField because it reads that map while the type
    /// initializes.
    /// </summary>
    public static readonly IReadOnlySet<string> AllPlaceholderKeys = KeyToField.Keys.ToHashSet();

    /// <summary>특정 언어의 키만.</summary>
    public static IReadOnlySet<string> Keys(string languageCode) =>
        PerLanguage.TryGetValue(languageCode, out IReadOnlyDictionary<WorkflowTriggerField, string>? m)
            ? m.Values.ToHashSet()
            : new HashSet<string>();

    /// <summary>
    /// Flattens PerLanguage into one key-to-field map and then lays EnglishAliases over it. The
    /// result is built once during type initialization and exposed as KeyToField.
    /// </summary>
    private static Dictionary<string, WorkflowTriggerField> BuildKeyToField()
    {
        // Uses the default string comparer, so keys that differ only in letter case stay distinct,
        // for example "bcc" (en) and "BCC" (ja).
        Dictionary<string, WorkflowTriggerField> d = [];
        // Discards the language code, because only the key strings are looked up later. Once
        // flattened, the map no longer records which language a key came from.
        foreach ((string _, IReadOnlyDictionary<WorkflowTriggerField, string> map) in PerLanguage)
        {
            foreach ((WorkflowTriggerField f, string key) in map)
            {
                // Uses indexer assignment rather than Add, so a key string shared by two languages
                // does not throw. For example, "본문" is both the ko and the ja key for Body, and
                // the second write simply stores Body again. If a shared string ever mapped to
                // different fields, whichever write came later would win.
                d[key] = f;
            }
        }
        // Writes the aliases after every language key, so an alias that shares a string with a
        // language key replaces that key's field. As shown, "email_subject" is the only alias, it
        // clashes with no language key, and it resolves to Subject.
        foreach ((string key, WorkflowTriggerField f) in EnglishAliases)
        {
            d[key] = f;
        }

        // Returned as a mutable Dictionary but stored only behind the IReadOnlyDictionary field
        // KeyToField.
        return d;
    }

    /// <summary>
    /// Lists the fields whose value does not come from the email being processed: the current date
    /// and time values and the user's own address and name. Only BuildContextIndependentKeys reads
    /// this set, and it must stay declared above ContextIndependentKeys, which calls that builder
    /// during initialization.
    /// </summary>
    private static readonly HashSet<WorkflowTriggerField> ContextIndependentFields =
    [
        WorkflowTriggerField.Today,
        WorkflowTriggerField.CurrentTime,
        WorkflowTriggerField.CurrentDateTime,
        WorkflowTriggerField.MyEmail,
        WorkflowTriggerField.MyName,
    ];

    /// <summary>메일 입력에 의존하지 않는 필드의 키.</summary>
    public static readonly IReadOnlySet<string> ContextIndependentKeys = BuildContextIndependentKeys();

    /// <summary>
    /// Collects the key of every field in ContextIndependentFields from every language map.
    /// EnglishAliases is never consulted here, so an alias pointing at one of these fields would
    /// not appear in the result.
    /// </summary>
    private static HashSet<string> BuildContextIndependentKeys()
    {
        // Uses the default ordinal comparer, so a later case-insensitive membership check would
        // not match keys such as "TODAY".
        HashSet<string> set = [];
        // Walks all languages rather than one, so a context-independent key written in any
        // supported language is recognized.
        foreach ((string _, IReadOnlyDictionary<WorkflowTriggerField, string> map) in PerLanguage)
        {
            foreach ((WorkflowTriggerField field, string key) in map)
            {
                // Filters by field, not by key text. A field added to ContextIndependentFields
                // therefore picks up its keys in every language without further edits.
                if (ContextIndependentFields.Contains(field))
                {
                    // Adding to a HashSet ignores a duplicate string. With the tables as shown,
                    // five fields in five languages give 25 distinct keys, such as "today",
                    // "오늘날짜", "hoy" and "今日".
                    set.Add(key);
                }
            }
        }

        // Exposed only through the read-only ContextIndependentKeys field. Callers receive this
        // set directly rather than a copy of it.
        return set;
    }
}
