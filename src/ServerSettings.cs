using System.Web.Script.Serialization;

// One file the server sends us, so a server moves without another launcher build:
// the game address, the auth URL and the port offset.
internal sealed class ServerSettings
{
    /// <summary>
    /// The lowercase property names are the JSON keys the serializer maps.
    /// </summary>
    public int schema { get; set; }
    public string game_ip { get; set; }
    public string auth_url { get; set; }
    public int port_add { get; set; }
    /// <summary>
    /// Example: port_add 2 gives 8486, and 0 keeps 8484.
    /// </summary>
    public int login_port { get { return 8484 + port_add; } }
}
