/*
 * Adjusts an email-writing prompt: it replaces an availability placeholder, and it appends an
 * English recipient instruction chosen from the recipient list and the original sender.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrera.Windows.WorkflowEngine.Core
{
    public static class ComposePromptTool
    {
        public const string AvailabilityToken = "{{가용시간}}";

        public static string InjectAvailability(string prompt, string availabilityText)
        {
            // 부분 문자열 치환. 치환할 텍스트가 없으면 원본 프롬프트를 그대로 반환.
            if (prompt == null || string.IsNullOrEmpty(availabilityText))
            {
                return prompt;
            }

            // Every occurrence of the token is replaced; a prompt without the token comes back
            // unchanged.
            return prompt.Replace(AvailabilityToken, availabilityText);
        }

        public static string AppendRecipientGuide(
            string prompt,
            IReadOnlyList<string> recipients,
            string originalSenderEmail)
        {
            string senderNorm = (originalSenderEmail ?? string.Empty).ToLowerInvariant().Trim();
            List<string> recipientNorms = recipients.Select(r => r.ToLowerInvariant().Trim()).ToList();

            // 단일 수신자이며 원본 발신자 주소일 때만 답장 주소를 지정합니다.
            if (recipientNorms.Count == 1 && recipientNorms[0] == senderNorm)
            {
                return prompt + $"\n\n[Recipient Guidance] Write a reply addressed to the sender of the original email ({string.Join(", ", recipients)}).";
            }

            // 그 외에는 수신자 목록을 명시합니다.
            if (recipients.Count > 0)
            {
                return prompt + $"\n\n[Recipient Guidance] The recipients of this email are {string.Join(", ", recipients)}. Referring to the original email, write an email addressed to these recipients.";
            }

            // Reached only when the recipient list is empty.
            return prompt;
        }
    }
}
