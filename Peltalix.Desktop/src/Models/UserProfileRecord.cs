/*
 * Holds a user's display name, login name, password, email and phone as plain strings, each
 * starting empty.
 */
namespace Peltalix.Desktop.Models
{
    public sealed class UserProfileRecord
    {
        public string DisplayName { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
    }
}
