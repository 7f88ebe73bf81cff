/*
 * Holds one sender's name, address and inbound message count.
 */
namespace Lanrera.Windows.WorkflowEngine.Core;

public readonly record struct TopSenderRow(string Name, string Email, int InboundCount);
