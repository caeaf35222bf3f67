/*
 * Declares two asynchronous contracts: one publishes integration business events, either as a
 * prebuilt IntegrationBusinessEvent or through per-kind methods that take a tenant code, usually a
 * call or contact id, and an optional untyped payload; the other answers, per tenant and
 * BusinessEventType, whether an event should be published. Neither interface references the other.
 */
using CYVITIX.Services.Messaging.Integration;
using CYVITIX.Services.Messaging.Services;

namespace CYVITIX.Services.Messaging.Services.Publishers;

public interface IIntegrationBusinessEventPublisher
{
    /// <summary>
    /// Takes an already built event; every other publish method receives identifiers, a payload or
    /// alert fields instead.
    /// </summary>
    Task PublishAsync(IntegrationBusinessEvent businessEvent, CancellationToken cancellationToken = default);
    /// <summary>
    /// Call-level methods share this shape: tenant code, call id, then a payload of any type that
    /// defaults to null, and a cancellation token that defaults to the default token.
    /// </summary>
    Task PublishCallStartedAsync(string tenantCode, string callId, object? payload = null, CancellationToken cancellationToken = default);
    Task PublishCallAnsweredAsync(string tenantCode, string callId, object? payload = null, CancellationToken cancellationToken = default);
    Task PublishCallEndedAsync(string tenantCode, string callId, object? payload = null, CancellationToken cancellationToken = default);
    Task PublishCallFailedAsync(string tenantCode, string callId, object? payload = null, CancellationToken cancellationToken = default);
    Task PublishCallForwardedAsync(string tenantCode, string callId, object? payload = null, CancellationToken cancellationToken = default);
    Task PublishCallDivertedAsync(string tenantCode, string callId, object? payload = null, CancellationToken cancellationToken = default);
    Task PublishVoiceMailReceivedAsync(string tenantCode, string callId, object? payload = null, CancellationToken cancellationToken = default);
    Task PublishRecordingReadyAsync(string tenantCode, string callId, object? payload = null, CancellationToken cancellationToken = default);
    Task PublishTranscriptReadyAsync(string tenantCode, string callId, object? payload = null, CancellationToken cancellationToken = default);
    Task PublishAiSummaryReadyAsync(string tenantCode, string callId, object? payload = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// The two SMS methods take no call or contact id, only the tenant code and optional payload.
    /// </summary>
    Task PublishSmsReceivedAsync(string tenantCode, object? payload = null, CancellationToken cancellationToken = default);
    Task PublishSmsSentAsync(string tenantCode, object? payload = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Contact methods are keyed by contactId instead of a call id.
    /// </summary>
    Task PublishContactCreatedAsync(string tenantCode, string contactId, object? payload = null, CancellationToken cancellationToken = default);
    Task PublishContactUpdatedAsync(string tenantCode, string contactId, object? payload = null, CancellationToken cancellationToken = default);
    Task PublishBookmarkTriggeredAsync(string tenantCode, string callId, object? payload = null, CancellationToken cancellationToken = default);
    Task PublishCrmSyncRequestedAsync(string tenantCode, string callId, object? payload = null, CancellationToken cancellationToken = default);
    Task PublishCrmSyncCompletedAsync(string tenantCode, string callId, object? payload = null, CancellationToken cancellationToken = default);
    Task PublishCrmSyncFailedAsync(string tenantCode, string callId, object? payload = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// System alerts need no tenant: the alert is described by a SystemAlertType and message, with
    /// source tenant code and a free-form severity string both optional.
    /// </summary>
    Task PublishSystemAlertAsync(SystemAlertType alertType, string message, string? sourceTenantCode = null, string? severity = null, CancellationToken cancellationToken = default);
}

public interface IIntegrationEventPublishGuard
{
    Task<bool> ShouldPublishAsync(string tenantCode, BusinessEventType eventType, CancellationToken cancellationToken = default);
}
