using CYVITIX.Service.Datastore.Postgres.DomainModels;

namespace CYVITIX.Services.Messaging.Integration;

/// <summary>
/// Canonical agent-identity shape used for message-channel integration entities.
///
/// Construct via <see cref="FromUser"/>, <see cref="FromCallLog"/>, or
/// <see cref="FromCallRecord"/>. All three trim values and turn blank fields
/// into null, falling back to alternative sources when fields are missing.
/// </summary>
public sealed record IntegrationAgent(string? UserId, string? UserName, string? UserEmail)
{
    public static readonly IntegrationAgent None = new(null, null, null);

    /// <summary>
    /// Resolves identity from a single <see cref="User"/> domain object,
    /// using the <c>DisplayName ?? "FirstName LastName"</c> rule for the name.
    ///
    /// <paramref name="userId"/> can be supplied independently when the caller
    /// has an Id from another source and only needs name/email enrichment
    /// from the user record.
    /// </summary>
    public static IntegrationAgent FromUser(User? user, string? userId = null, string? fallbackName = null)
    {
        var resolvedId = NullIfWhiteSpace(userId) ?? NullIfWhiteSpace(user?.Id);
        var resolvedName = ResolveUserName(user) ?? NullIfWhiteSpace(fallbackName);
        var resolvedEmail = NullIfWhiteSpace(user?.Email);

        return new IntegrationAgent(resolvedId, resolvedName, resolvedEmail);
    }

    /// <summary>
    /// Resolves identity from a <see cref="CallLog"/>. The id prefers
    /// <c>callLog.UserId</c>; name and email prefer the supplied
    /// <paramref name="user"/> and fall back to the <c>CallLog.User</c>
    /// navigation property when it is loaded.
    /// </summary>
    public static IntegrationAgent FromCallLog(CallLog callLog, User? user = null)
    {
        ArgumentNullException.ThrowIfNull(callLog);

        var candidate = user ?? callLog.User;
        var populatedUser = ReferenceEquals(candidate, callLog.User) ? null : callLog.User;

        var userId = NullIfWhiteSpace(callLog.UserId) ?? NullIfWhiteSpace(candidate?.Id);
        var name = ResolveUserName(candidate) ?? ResolveUserName(populatedUser);
        var email = NullIfWhiteSpace(candidate?.Email) ?? NullIfWhiteSpace(populatedUser?.Email);

        return new IntegrationAgent(userId, name, email);
    }

    /// <summary>
    /// Resolves identity from a <see cref="CallRecord"/>. Name preference:
    /// <paramref name="user"/> arg → <c>CallRecord.User</c> →
    /// any matching <see cref="CallRecord.UserDetails"/> entry → initiator
    /// label → stored UserName.
    /// </summary>
    public static IntegrationAgent FromCallRecord(CallRecord callRecord, User? user = null)
    {
        ArgumentNullException.ThrowIfNull(callRecord);

        var resolvedUser = user ?? callRecord.User;
        var userId = NullIfWhiteSpace(callRecord.UserId) ?? NullIfWhiteSpace(resolvedUser?.Id);

        var name = ResolveUserName(resolvedUser);
        if (name is null && userId is not null)
        {
            name = NullIfWhiteSpace(callRecord.UserDetails?
                .FirstOrDefault(details =>
                    string.Equals(details.UserId, userId, StringComparison.OrdinalIgnoreCase))?.DisplayName);
        }

        if (name is null
            && userId is not null
            && string.Equals(callRecord.CallInitiatorUserId, userId, StringComparison.OrdinalIgnoreCase))
        {
            name = NullIfWhiteSpace(callRecord.CallInitiatorUserName);
        }

        name ??= NullIfWhiteSpace(callRecord.UserName);
        var email = NullIfWhiteSpace(resolvedUser?.Email);

        return new IntegrationAgent(userId, name, email);
    }

    /// <summary>
    /// Canonical display-name resolver: prefer <c>DisplayName</c>, otherwise
    /// concatenate first/last. Returns null when the user record is null or
    /// nothing useful is on it.
    /// </summary>
    internal static string? ResolveUserName(User? user)
    {
        if (user is null) return null;

        if (!string.IsNullOrWhiteSpace(user.DisplayName))
            return user.DisplayName.Trim();

        return NullIfWhiteSpace($"{user.FirstName} {user.LastName}".Trim());
    }

    private static string? NullIfWhiteSpace(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
