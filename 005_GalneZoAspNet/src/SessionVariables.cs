using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Http;

namespace GalneZo.AspNet;

/// <summary>
///     Session extensions to handle nullable ints in ISession objects.
/// </summary>
public static class SessionExtensions
{
    /// <summary>
    ///     Retrieves an integer value associated with the specified key from the session, or null if the key does not exist.
    /// </summary>
    /// <param name="session">The session from which to retrieve the integer value.</param>
    /// <param name="key">The key whose associated integer value is to be returned. Cannot be null or empty.</param>
    /// <returns>The integer value associated with the specified key in the session, or null if the key is not present.</returns>
    public static int? GetInt(this ISession session, string key)
    {
        return session.GetInt32(key);
    }

    /// <summary>
    ///     Adds or updates an integer value associated with the specified key in the session. If the value is null, the key is removed from the session.
    /// </summary>
    /// <param name="session">The session in which to set or remove the integer value.</param>
    /// <param name="key">The key under which the integer value is stored or removed. Cannot be null or empty.</param>
    /// <param name="value">The integer value to store in the session, or null to remove the key from the session.</param>
    public static void SetInt(this ISession session, string key, int? value)
    {
        if (!value.HasValue)
        {
            session.Remove(key);
            return;
        }

        session.SetInt32(key, value.Value);
    }

    /// <summary>
    /// Stored as raw BitConverter bytes in machine byte order. Entries shorter than 8 bytes read
    /// back as null, not as an error.
    /// </summary>
    public static long? GetLong(this ISession session, string key)
    {
        byte[]? data = session.Get(key);
        if (data == null || data.Length < 8)
            return null;

        return BitConverter.ToInt64(data);
    }

    public static void SetLong(this ISession session, string key, long? value)
    {
        if (!value.HasValue)
        {
            session.Remove(key);
            return;
        }

        // Writes 8 bytes, matching the length check in GetLong.
        session.Set(key, BitConverter.GetBytes(value.Value));
    }
}

/// <summary>
///     Provides a way to retrieve and store session variables.
/// </summary>
public class SessionVariables
{
    private readonly ISession _session;

    public SessionVariables(IHttpContextAccessor httpContextAccessor)
    {
        // Needs an active request. Building this outside a request, such as in a singleton,
        // throws.
        if (httpContextAccessor.HttpContext == null) throw new NullReferenceException();

        _session = httpContextAccessor.HttpContext.Session;
    }

    private void SetStringOrRemove(string key, string? value)
    {
        if (value == null) _session.Remove(key);
        else _session.SetString(key, value);
    }

    /// <summary>
    ///     ID of the user sent from the parent.
    /// </summary>
    public string? AuthUserId
    {
        get => _session.GetString(nameof(AuthUserId));
        // Assigning null removes the key, like the numeric setters.
        set => SetStringOrRemove(nameof(AuthUserId), value);
    }

    /// <summary>
    ///     Auth token sent from the parent.
    /// </summary>
    public string? AuthToken
    {
        get => _session.GetString(nameof(AuthToken));
        set => SetStringOrRemove(nameof(AuthToken), value);
    }

    /// <summary>
    /// Gets or sets the identifier for the external organization associated with the current context.
    /// </summary>
    public string? ExternalOrganizationId
    {
        get => _session.GetString(nameof(ExternalOrganizationId));
        set => SetStringOrRemove(nameof(ExternalOrganizationId), value);
    }

    /// <summary>
    ///     Gets the origin that was able to initialize this smile session.
    /// </summary>
    public string? ParentOrigin
    {
        get => _session.GetString(nameof(ParentOrigin));
        set => SetStringOrRemove(nameof(ParentOrigin), value);
    }

    /// <summary>
    ///     Organization ID for this smile session.
    /// </summary>
    public int? OrganizationId
    {
        get => _session.GetInt(nameof(OrganizationId));
        // Null removes the key, so a cleared ID reads back as null.
        set => _session.SetInt(nameof(OrganizationId), value);
    }

    /// <summary>
    ///     Location ID associated with this smile session.
    /// </summary>
    public long? LocationId
    {
        get => _session.GetLong(nameof(LocationId));
        set => _session.SetLong(nameof(LocationId), value);
    }

    /// <summary>
    ///     Online User ID associated with this smile session.
    /// </summary>
    public long? OnlineUserId
    {
        get => _session.GetLong(nameof(OnlineUserId));
        set => _session.SetLong(nameof(OnlineUserId), value);
    }

    /// <summary>
    ///     Timezone of the session user.
    /// </summary>
    public string? Timezone
    {
        get => _session.GetString(nameof(Timezone));
        set => SetStringOrRemove(nameof(Timezone), value);
    }

    /// <summary>
    /// Gets or sets the name of the current AI provider.
    /// </summary>
    public string? AIProvider
    {
        get => _session.GetString(nameof(AIProvider));
        set => SetStringOrRemove(nameof(AIProvider), value);
    }

    /// <summary>
    /// Gets or sets the credentials used for AI tool calls, stored in the current session.
    /// </summary>
    public string? AICredentials
    {
        get => _session.GetString(nameof(AICredentials));
        set => SetStringOrRemove(nameof(AICredentials), value);
    }

    /// <summary>
    ///     If any of the required values for a session are null, this session is not valid.
    /// </summary>
    [MemberNotNull(nameof(OrganizationId), nameof(LocationId), nameof(OnlineUserId), nameof(Timezone))]
    public void VerifySession()
    {
        // Timezone must be non-empty as well as non-null. The IDs only need to be present, so 0
        // counts as valid.
        if (OrganizationId == null || LocationId == null || OnlineUserId == null || string.IsNullOrEmpty(Timezone))
            throw new NullReferenceException();
    }
}
