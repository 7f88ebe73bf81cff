/*
 * String tokens that name WebSocket message types, plus a check that marks a fixed subset of them
 * as server-emitted.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanrera.Windows.AiProposal.Models;

/// <summary>WebSocket message type tokens.</summary>
public static class WsMessageTypes
{
    /// <summary>
    /// All seven underscore-style tokens in this group are exactly the ones IsServerEmitted
    /// accepts.
    /// </summary>
    public const string Swag = "swag";
    public const string PreAi = "preai";
    public const string AgentStream = "agent_stream";
    public const string AiProcessingError = "ai_processing_error";
    public const string DeviceChange = "device_change";
    public const string AuthSuccess = "auth_success";
    public const string AccountNotice = "account_notice";

    /// <summary>
    /// None of the dotted tokens count as server-emitted.
    /// </summary>
    public const string EmailNew = "email.new";
    public const string EmailUpdate = "email.update";
    public const string EmailDelete = "email.delete";
    public const string FolderChange = "folder.change";
    public const string AiProposal = "ai.proposal";
    public const string AiProposalStream = "ai.proposal.stream";
    public const string SessionUpdate = "session.update";

    /// <summary>
    /// Ping, pong and logout also return false from IsServerEmitted.
    /// </summary>
    public const string Ping = "ping";
    public const string Pong = "pong";
    public const string Logout = "logout";

    /// <summary>
    /// Uses an exact, case-sensitive match against the seven tokens above. Any other string,
    /// including one that differs only in casing, returns false.
    /// </summary>
    public static bool IsServerEmitted(string type) => type switch
    {
        Swag or PreAi or AgentStream or AuthSuccess or AiProcessingError or DeviceChange or AccountNotice => true,
        _ => false,
    };
}
