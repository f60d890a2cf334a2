/*
 * Turns a ProviderConfig into a Microsoft.Extensions.AI chat client through one synchronous Create
 * call.
 */
using QuareVo.ChatUI.Core.Configuration;
using Microsoft.Extensions.AI;

namespace QuareVo.ChatUI.Core.Agent;

public interface IChatClientFactory
{
    IChatClient Create(ProviderConfig config);
}
