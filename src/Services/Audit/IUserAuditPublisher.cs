/*
 * Declares one asynchronous contract for publishing an AuditLog under a chosen
 * AuditLogPersistenceMode.
 */
using CYVITIX.Service.Datastore.Postgres.DomainModels;
using CYVITIX.Services.Messaging.Enums;

namespace CYVITIX.Services.Messaging.Services.Audit;

public interface IUserAuditPublisher
{
    Task PublishAsync(AuditLog auditLog, AuditLogPersistenceMode mode, CancellationToken cancellationToken = default);
}
