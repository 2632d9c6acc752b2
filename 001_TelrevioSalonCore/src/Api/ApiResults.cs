namespace Telrevio.Salon.Core.Api
{
    /// <summary>Binary body (e.g. a fiscal PDF) with the Content-Type and Content-Disposition file name.</summary>
    public sealed class BinaryDownload
    {
        public byte[] Data { get; set; }
        public string ContentType { get; set; }
        public string FileName { get; set; }
    }

    /// <summary>RestaurantId is empty when the user still has to pick a restaurant.</summary>
    public sealed class LoginResult
    {
        public string AccessToken { get; set; }
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string UserEmail { get; set; }
        public string RestaurantId { get; set; }
        public string RestaurantSlug { get; set; }
    }

    public sealed class RestaurantOption
    {
        public string RestaurantId { get; set; }
        public string Name { get; set; }
        public string Slug { get; set; }
        public override string ToString() => Name ?? string.Empty;
    }
}
