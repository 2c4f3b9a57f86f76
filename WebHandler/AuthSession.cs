/*
 * Holds a username and password in process-wide static properties.
 */
namespace WebHandler
{
    public static class AuthSession
    {
        public static string Username { get; set; }
        public static string Password { get; set; }
    }
}
