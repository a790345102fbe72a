/*
 * Carries an event type, account ID, project and time; `required` makes object initializers set
 * all four properties.
 */
using System;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Dto;

public class OidcAccountStatusWebhookPayload
{
    public required string EventType { get; set; }
    public required string AccountId { get; set; }
    public required string Project { get; set; }
    public required DateTime OccurredAtUtc { get; set; }
}
