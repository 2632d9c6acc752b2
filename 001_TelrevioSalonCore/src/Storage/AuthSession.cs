namespace Telrevio.Salon.Core.Storage
{
    /// <summary>Logged-in user and restaurant of the desktop, and the server it talks to.</summary>
    public sealed class AuthSession
    {
        public string Token { get; set; }
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string UserEmail { get; set; }
        public string RestaurantId { get; set; }
        public string RestaurantSlug { get; set; }
        public string ServerBaseUrl { get; set; }
    }
}
