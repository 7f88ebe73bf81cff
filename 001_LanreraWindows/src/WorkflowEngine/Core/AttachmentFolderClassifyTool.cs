/*
 * Asks a language model, through the supplied sender, for a single-word folder name for an email's
 * attachments, and returns a cleaned name or a fallback label. The subject and body are trimmed to
 * fixed lengths. Each untrusted value is fenced before everything is joined into one prompt with
 * the existing folder names. The reply is cut to its first line, stripped of fence markers when
 * fencing is on, and passed through the shared filename sanitizer. A reported failure reason,
 * cancellation included, returns the fallback label.
 */
using Lanrera.Windows.WorkflowEngine.Mcp;
using Lanrera.Windows.WorkflowEngine.Tools.Comm;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Lanrera.Windows.WorkflowEngine.Core
{
	public static class AttachmentFolderClassifyTool
	{
		public const string ActionWorkflowAsk = "workflow_ask";
		public const string DefaultFallbackLabel = "기타";
		private const string FolderNameSystemPrompt =
			"Output only a single-word folder name. No slashes or paths.";

		public static async Task<string> ClassifyFolderAsync(
			WorkflowActionSender send,
			IReadOnlyList<string> attachmentNames,
			string subject,
			string bodySnippet,
			IReadOnlyList<string> existingFolders,
			string fallbackLabel = DefaultFallbackLabel,
			CancellationToken ct = default)
		{
			string cleanSubject = PromptSanitizer.Sanitize(subject ?? string.Empty, 200);
			string cleanBody = PromptSanitizer.Sanitize(bodySnippet ?? string.Empty, 800);
			// Lists at most 10 attachment names, each fenced on its own; a null list gives an
			// empty string.
			string fileList = string.Join(", ", (attachmentNames ?? System.Array.Empty<string>())
				.Take(10)
				.Select(n => McpToolResultFence.Text(n, "untrusted_attachment")));
			IReadOnlyList<string> existing = existingFolders ?? System.Array.Empty<string>();
			// Up to 20 existing folders are offered so the model can reuse one; with none, the
			// prompt asks for a new name instead.
			string existingText = existing.Count == 0
				? "There are no existing folders. Propose a new folder name."
				: "Existing folders (reuse if possible): " + string.Join(", ", existing.Take(20));
			string prompt = McpToolResultFence.WithPreamble("untrusted_attachment",
				$"Decide a single-word folder name to store the attachments.\n" +
				$"Attachments: {fileList}\n" +
				$"Subject: {McpToolResultFence.Text(cleanSubject, "untrusted_mail")}\n" +
				$"Body: {McpToolResultFence.Text(cleanBody, "untrusted_mail")}\n" +
				$"{existingText}\n\n" +
				"Output only a single-word folder name (no slashes or paths). If an existing folder fits, reuse its name as-is.");

			LlmCallOutcome outcome = await send(prompt, ActionWorkflowAsk, EmailEntitySnapshot.Empty, FolderNameSystemPrompt, ct).ConfigureAwait(false);
			string? failureReason = outcome.FailureReason;
			if (failureReason is not null)
			{
				// Cancellation is logged only at debug level because it is not treated as a
				// failure; any other reason is a warning. Both paths return the fallback label.
				if (failureReason == "cancelled")
				{
					Serilog.Log.Debug("[AttachmentFolderClassifyTool] 폴더 분류 취소({Reason}) — 호출이 취소돼 응답을 기다리지 않았다(실패 아님) · '{Fallback}' 반환",
						failureReason, fallbackLabel);
				}
				else
				{
					Serilog.Log.Warning("[AttachmentFolderClassifyTool] 폴더 분류 실패({Reason}) — '{Fallback}' 로 저장",
						failureReason, fallbackLabel);
				}
				return fallbackLabel;
			}
			// Keeping only the first line drops any explanation the model adds after the name.
			string raw = FirstLine(McpClient.FenceToolResults ? McpToolResultFence.StripMarkers(outcome.TextOrEmpty) : outcome.TextOrEmpty);
			string folder = SanitizeFolderName(raw);
			// A reply that is empty after sanitizing also falls back to the label.
			if (folder.Length == 0) return fallbackLabel;
			return folder;
		}

		/// <summary>
		/// Caps the name at 60 characters using the same sanitizer as attachment stems.
		/// </summary>
		public static string SanitizeFolderName(string raw)
		{
			return FilenameTool.SanitizeName(raw, 60);
		}

		private static string FirstLine(string text)
		{
			return LLMResponseParseTool.FirstLine(text);
		}
	}
}
