/*
 * Reads the account block of the panel's login reply; IsActive needs Status to be exactly
 * "Active", case included, and an ExpDate that is null or not a whole number shows "Sin
 * caducidad".
 */
using System.Text.Json.Serialization;

namespace CalmeLio.Models;

public class UserInfo
{
    [JsonPropertyName("auth")] public int Auth { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("exp_date")] public string? ExpDate { get; set; }
    [JsonPropertyName("max_connections")] public string? MaxConnections { get; set; }

    public bool IsActive => Status == "Active";

    /// <summary><c>exp_date</c> llega en segundos unix; sin fecha, la cuenta no caduca.</summary>
    public string DisplayExpiration => long.TryParse(ExpDate, out var seconds)
        ? DateTimeOffset.FromUnixTimeSeconds(seconds).ToLocalTime().ToString("dd/MM/yyyy")
        : "Sin caducidad";
}
