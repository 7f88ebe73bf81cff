/*
 * Acts as a stateless facade over file-node tools. The search members chain together:
 * ResolveSearchDirectories and a keyword from the AI keyword helpers feed FindFiles, FilterByType
 * narrows its matches, and SelectBestMatchAsync or SelectAttachmentsForMailAsync pick from them.
 * Path checks go to WorkflowPathSandbox, and file operations go to FileSystemTool. Move, Rename
 * and Delete first run EnsureNotAppData, which logs and throws when the source lies inside the app
 * data root, so a refused path is never touched.
 */
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Executors;
using Lanrera.Windows.WorkflowEngine.Tools.Comm;

namespace Lanrera.Windows.WorkflowEngine.Core;

public sealed class FileNodeManager
    {
        public string ValidatePath(string path, string nodeId = "") =>
            WorkflowPathSandbox.ValidateOrThrow(path, nodeId);

        public IReadOnlyList<string> ResolveSearchDirectories(
            IReadOnlyList<Lanrera.Windows.WorkflowEngine.Config.FileSearchDir>? dirs, string? customPath = null) =>
            FileSearchDirectoryTool.Resolve(dirs, customPath);

        /// <summary>
        /// Takes the first resolved directory, and falls back to the Documents folder when the
        /// resolved list is empty.
        /// </summary>
        public string ResolveSearchDirectory(
            IReadOnlyList<Lanrera.Windows.WorkflowEngine.Config.FileSearchDir>? dirs, string? customPath = null) =>
            ResolveSearchDirectories(dirs, customPath).FirstOrDefault()
                ?? FileSearchDirectoryTool.Path(Config.FileSearchDir.Documents);

        public Task<string?> ExtractSearchKeywordAsync(WorkflowActionSender? send, string prompt,
            CancellationToken ct = default) =>
            FileSearchKeywordTool.ExtractKeywordAsync(send, prompt, ct);

        public Task<string?> ReformulateSearchKeywordAsync(WorkflowActionSender? send, string prompt,
            IReadOnlyCollection<string> tried, CancellationToken ct = default) =>
            FileSearchKeywordTool.ReformulateKeywordAsync(send, prompt, tried, ct);

        /// <summary>
        /// The keyword is split into a name part and a folder part before searching; the search
        /// depth defaults to 3 levels and the result defaults to 30 matches.
        /// </summary>
        public IReadOnlyList<FileSearchTool.Match> FindFiles(IReadOnlyList<string> searchDirs,
            string keyword, int maxDepth = 3, int limit = 30)
        {
            var (name, folder) = FileSearchTool.SplitKeyword(keyword);
            return FileSearchTool.Find(searchDirs, name, folder, maxDepth, limit);
        }

        public IReadOnlyList<FileSearchTool.Match> FilterByType(IReadOnlyList<FileSearchTool.Match> matches,
            IReadOnlyList<FileTypeGroup>? groups)
        {
            // A null or empty group list means no type filter, and the same matches list is
            // returned as is.
            if (groups is null || groups.Count == 0) return matches;
            var allowed = FileTypeGroupTool.Extensions(groups);
            return matches.Where(m => FileTypeGroupTool.Matches(m.Path, allowed)).ToList();
        }

        public Task<string?> SelectBestMatchAsync(WorkflowActionSender? send, string prompt,
            IReadOnlyList<FileSearchTool.Match> matches, CancellationToken ct = default) =>
            FileSearchKeywordTool.SelectBestMatchAsync(send, prompt, matches, ct);

        public Task<IReadOnlyList<string>?> SelectAttachmentsForMailAsync(WorkflowActionSender? send,
            IReadOnlyList<FileSearchTool.Match> matches, string? mailSubject, string? mailBodySnippet,
            string recipients, CancellationToken ct = default) =>
            FileAttachmentSelectTool.SelectMatchesAsync(send, mailSubject, mailBodySnippet, recipients,
                matches, ct);

        public string ResolveDestination(string dst, string src, Lanrera.Windows.WorkflowEngine.Config.FileActionType action) =>
            FileSystemTool.ResolveDestination(dst, src, action);

        public bool IsProtectedRoot(string path) => WorkflowPathSandbox.IsAllowedRoot(path);
        /// AppData is Lanrera's own data store.
        public bool IsAppDataPath(string path) => WorkflowPathSandbox.IsInsideAppDataRoot(path);
        /// <summary>
        /// Copy does not run EnsureNotAppData, so copying out of the app data root is allowed,
        /// unlike Move, Rename and Delete.
        /// </summary>
        public string Copy(string src, string dst) =>
            FileSystemTool.Copy(src, dst);
        public string Move(string src, string dst)
        {
            // Only the source is checked; the destination is left to FileSystemTool.
            EnsureNotAppData(src);
            return FileSystemTool.Move(src, dst);
        }
        public string Rename(string src, string dst)
        {
            EnsureNotAppData(src);
            return FileSystemTool.Rename(src, dst);
        }
        public void Delete(string path)
        {
            EnsureNotAppData(path);
            FileSystemTool.Delete(path);
        }

        /// <summary>
        /// The log entry carries the path through AiObservation.FileTag, while the thrown message
        /// carries the raw src. The exception gets an empty node id.
        /// </summary>
        private void EnsureNotAppData(string src)
        {
            if (!IsAppDataPath(src)) return;
            Serilog.Log.Warning(
                "[FileNodeManager] 앱 데이터 폴더 안의 원본 — 조작하지 않고 거절 src={Src}",
                AiObservation.FileTag(src));
            throw WorkflowExecutionException.InvalidConfiguration(string.Empty,
                Lanrera.Windows.Views.Workflow.SettingsPanels.WorkflowLocalizer.L("wf.file.error.appDataSource", src));
        }

        public string CreateDirectory(string path) =>
            FileSystemTool.CreateDirectory(path);
        public IReadOnlyList<string> ListDirectory(string path, bool includeHidden = true) =>
            DirectoryListTool.List(path, includeHidden);
        /// <summary>
        /// maxChars defaults to 5000 and is passed through to FileSummaryTool unchanged.
        /// </summary>
        public Task<string> SummarizeFileAsync(WorkflowActionSender? send, string filePath,
            string prompt, EmailEntitySnapshot emailContext, int maxChars = 5000,
            CancellationToken ct = default) =>
            FileSummaryTool.SummarizeAsync(send, filePath, prompt, emailContext, maxChars, ct);
    }
