/*
 * Loads one restaurant's profile by reading the restaurant object from the reply and copying its
 * fields into a RestaurantProfile. The client and restaurant id fixed in the constructor form the
 * request path.
 */
using System;
using Telrevio.Salon.Core.Models;

namespace Telrevio.Salon.Core.Api
{
    /// <summary>Profile of one restaurant, including its business rules.</summary>
    public sealed class RestaurantsApi
    {
        private readonly TelrevioApiClient _client;
        private readonly string _restaurantId;

        public RestaurantsApi(TelrevioApiClient client, string restaurantId)
        {
            if (client == null) throw new ArgumentNullException("client");
            if (string.IsNullOrEmpty(restaurantId)) throw new ArgumentException("restaurantId required");
            _client = client;
            _restaurantId = restaurantId;
        }

        public RestaurantProfile GetRestaurant()
        {
            var root = JsonHelper.ParseObject(_client.Get("/api/restaurants/" + _restaurantId));
            var r = JsonHelper.GetObject(root, "restaurant");
            // An unreadable body parses to an empty object, so it also ends here instead of
            // returning an empty profile.
            if (r == null) throw new InvalidOperationException("Restaurante no encontrado");
            // BusinessRules keeps the raw parsed dictionary, or null when the key is absent or
            // does not hold an object.
            return new RestaurantProfile
            {
                Id = JsonHelper.GetString(r, "id"),
                Name = JsonHelper.GetString(r, "name"),
                Slug = JsonHelper.GetString(r, "slug"),
                LogoUrl = JsonHelper.GetString(r, "logoUrl"),
                BusinessRules = JsonHelper.GetObject(r, "businessRules")
            };
        }
    }
}
