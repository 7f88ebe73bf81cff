/*
 * Builds the tokens offered in mail templates for the recipient, the sender, the user's own name
 * and email, the original subject, today's date and the current time. Each token pairs a fixed key
 * string, a label looked up through AppCopy.L, and an icon resource name. Nodes() builds a new
 * list, with fresh label lookups, on every call.
 */
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Views.AIPersona;

public static class MailTemplateCatalog
{
    public static System.Collections.Generic.IReadOnlyList<MailTemplateToken> Nodes() => [
        new MailTemplateToken("받는사람이름", AppCopy.L("template.node.recipientName"), "LanreraIcon.Person"),
        new MailTemplateToken("받는사람이메일", AppCopy.L("template.node.recipientEmail"), "LanreraIcon.Mail"),
        new MailTemplateToken("발신자이름", AppCopy.L("template.node.senderName"), "LanreraIcon.Reply"),
        new MailTemplateToken("내이름", AppCopy.L("template.node.myName"), "LanreraIcon.Person"),
        new MailTemplateToken("내이메일", AppCopy.L("template.node.myEmail"), "LanreraIcon.Mail"),
        new MailTemplateToken("원본제목", AppCopy.L("template.node.originalSubject"), "LanreraIcon.TextQuote"),
        new MailTemplateToken("오늘날짜", AppCopy.L("template.node.todayDate"), "LanreraIcon.Calendar"),
        new MailTemplateToken("지금시간", AppCopy.L("template.node.currentTime"), "LanreraIcon.Clock"),
    ];
}
