using System.Text.Json.Serialization;

namespace CalmeLio.Models;

/// <summary>Sesión iniciada en el panel: lo que necesitan las peticiones y las URLs de los streams.</summary>
public class Session
{
    public string Server { get; set; } = "";
    public string User { get; set; } = "";
    public string Password { get; set; } = "";

    /// <summary>Datos de la cuenta, cargados a petición la primera vez que se abre su popup.</summary>
    [JsonIgnore]
    public UserInfo? Info { get; set; }
}
