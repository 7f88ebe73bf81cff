/*
 * Asks the language model for a new filename stem, without extension, for one attachment. The
 * model gets the original name and the mail's subject and body as fenced context. It returns the
 * sanitized first line of the reply, capped at 80 characters. When that comes out empty, the
 * original filename minus its extension is returned. The outcome's failure reason is not examined
 * here; only the reply text decides between suggestion and fallback.
 */
using Lanrera.Windows.WorkflowEngine.Mcp;
using Lanrera.Windows.WorkflowEngine.Tools.Comm;
using System.Threading;
using System.Threading.Tasks;

namespace Lanrera.Windows.WorkflowEngine.Core
{
	public static class AttachmentRenameSuggestTool
	{
		private const string StemSystemPrompt =
			"Output only the filename (without extension). No paths or slashes.";

		public static async Task<string> SuggestStemAsync(
			WorkflowActionSender send,
			string originalFilename,
			string subject,
			string bodySnippet,
			CancellationToken ct = default)
		{
			// The fallback is computed up front from the original name, so an empty or unusable
			// reply still yields a sensible stem.
			string fallback = DeletingPathExtension(originalFilename ?? string.Empty);
			string cleanSubject = PromptSanitizer.Sanitize(subject ?? string.Empty, 200);
			string cleanBody = PromptSanitizer.Sanitize(bodySnippet ?? string.Empty, 600);
			string prompt = McpToolResultFence.WithPreamble("untrusted_attachment",
				$"Decide a new filename (without extension) for the attachment.\n" +
				$"Original: {McpToolResultFence.Text(originalFilename, "untrusted_attachment")}\n" +
				$"Subject: {McpToolResultFence.Text(cleanSubject, "untrusted_mail")}\n" +
				$"Body: {McpToolResultFence.Text(cleanBody, "untrusted_mail")}\n\n" +
				"Output only a short, descriptive filename (no extension, slashes, or paths).");

			// Reuses the folder classifier's workflow_ask action name, paired with a stem-only
			// system prompt.
			LlmCallOutcome outcome = await send(prompt, AttachmentFolderClassifyTool.ActionWorkflowAsk, EmailEntitySnapshot.Empty, StemSystemPrompt, ct).ConfigureAwait(false);
			string raw = FirstLine(McpClient.FenceToolResults ? McpToolResultFence.StripMarkers(outcome.TextOrEmpty) : outcome.TextOrEmpty);
			string stem = SanitizeStem(raw);
			if (stem.Length == 0) return fallback;
			return stem;
		}

		private static string SanitizeStem(string raw)
		{
			return FilenameTool.SanitizeName(raw, 80);
		}

		private static string FirstLine(string text)
		{
			return LLMResponseParseTool.FirstLine(text);
		}

		/// <summary>
		/// Path.GetExtension returns only the last extension with its dot, e.g. "a.tar.gz" gives
		/// ".gz", so the result is "a.tar". A name with no extension is returned unchanged.
		/// </summary>
		private static string DeletingPathExtension(string path)
		{
			string ext = System.IO.Path.GetExtension(path);
			if (ext.Length > 0)
				return path.Substring(0, path.Length - ext.Length);
			return path;
		}
	}
}
