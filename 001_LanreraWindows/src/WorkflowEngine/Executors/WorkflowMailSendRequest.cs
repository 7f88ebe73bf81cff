/*
 * Carries one outgoing mail: sender, To/Cc/Bcc lists, subject, HTML and plain bodies, optional
 * reply threading headers and a dedupe key.
 */
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.Models;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using System;
using System.Collections.Generic;

namespace Lanrera.Windows.WorkflowEngine.Executors
{
    public sealed class WorkflowMailSendRequest
    {
        public required string From { get; init; }
        public required IReadOnlyList<string> To { get; init; }
        /// <summary>
        /// Cc and Bcc default to empty arrays, while References and InReplyTo stay null when not
        /// set.
        /// </summary>
        public IReadOnlyList<string> Cc { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> Bcc { get; init; } = Array.Empty<string>();
        public required string Subject { get; init; }
        public required string HtmlBody { get; init; }
        public required string PlainBody { get; init; }
        public string? InReplyTo { get; init; }
        public IReadOnlyList<string>? References { get; init; }
        public string? DedupeKey { get; init; }
    }
}
