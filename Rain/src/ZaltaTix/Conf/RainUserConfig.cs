namespace ZaltaTix.Conf {
    /// <summary>
    /// A user's configuration data, carried by a user-config request.
    /// </summary>
    public class RainUserConfig {
    }
}
