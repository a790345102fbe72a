/*
 * Defines one static read-only webhook channel value, created once from the text "AccountStatus"
 * and shared by every reference.
 */
using Jalvavik.Api.Core.Types;
using Jalvavik.Api.Webhook.Infrastructure.Abstract;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Abstract;

public static class OidcWebhookChannels
{
    public static readonly ApiWebhookInfrastructureChannel AccountStatus = TypedString<ApiWebhookInfrastructureChannel>.Init("AccountStatus");
}
