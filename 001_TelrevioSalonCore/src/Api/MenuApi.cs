/*
 * Fetches one restaurant's menu and a dish's modifier groups and turns the JSON into model
 * objects. The constructor fixes the client and the restaurant id that every request path embeds.
 * Each list method parses the reply through JsonHelper, so entries that are not objects are
 * skipped, and a bad or empty reply gives an empty list rather than an error. ParseCategories is
 * static and takes the categories array directly, so it can be used on an array already in hand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Telrevio.Salon.Core.Models;

namespace Telrevio.Salon.Core.Api
{
    /// <summary>Menu (categories with dishes) and dish modifiers of one restaurant.</summary>
    public sealed class MenuApi
    {
        private readonly TelrevioApiClient _client;
        private readonly string _restaurantId;

        public MenuApi(TelrevioApiClient client, string restaurantId)
        {
            if (client == null) throw new ArgumentNullException("client");
            // A null or empty id is rejected up front because it is concatenated into every path.
            if (string.IsNullOrEmpty(restaurantId)) throw new ArgumentException("restaurantId required");
            _client = client;
            _restaurantId = restaurantId;
        }

        public IList<MenuCategoryInfo> ListCategories()
        {
            var root = JsonHelper.ParseObject(_client.Get("/api/restaurants/" + _restaurantId + "/menu"));
            return ParseCategories(JsonHelper.GetList(root, "categories"));
        }

        /// <summary>
        /// Modifier groups of a dish, with unavailable options left out. The path is outside
        /// /menu, which the local server answers with the whole local menu.
        /// </summary>
        public IList<ModifierGroupInfo> ListDishModifierGroups(string dishId)
        {
            // The dish id is escaped, and a null id becomes an empty segment instead of an
            // exception.
            var root = JsonHelper.ParseObject(
                _client.Get("/api/restaurants/" + _restaurantId + "/dishes/" + Uri.EscapeDataString(dishId ?? string.Empty) + "/modifiers"));
            var groups = new List<ModifierGroupInfo>();
            foreach (var gObj in JsonHelper.GetList(root, "groups"))
            {
                var g = gObj as Dictionary<string, object>;
                if (g == null) continue;
                var options = new List<ModifierOptionInfo>();
                foreach (var oObj in JsonHelper.GetList(g, "options"))
                {
                    var o = oObj as Dictionary<string, object>;
                    // Only an explicit false hides an option; a missing or unparseable isAvailable
                    // keeps it, which is why IsAvailable is set to true below.
                    if (o == null || JsonHelper.GetBool(o, "isAvailable") == false) continue;
                    options.Add(new ModifierOptionInfo
                    {
                        Id = JsonHelper.GetString(o, "id"),
                        Name = JsonHelper.GetString(o, "name"),
                        PriceAdjustment = JsonHelper.GetDecimal(o, "priceAdjustment"),
                        IsDefault = JsonHelper.GetBool(o, "isDefault") ?? false,
                        IsAvailable = true
                    });
                }

                // A maxSelect of 0, negative or missing falls back to the number of kept options:
                // with 4 options, 1 of them unavailable, MaxSelect becomes 3.
                var maxSelect = JsonHelper.GetInt(g, "maxSelect") ?? 0;
                groups.Add(new ModifierGroupInfo
                {
                    Id = JsonHelper.GetString(g, "id"),
                    Name = JsonHelper.GetString(g, "name"),
                    Required = JsonHelper.GetBool(g, "required") ?? false,
                    MinSelect = JsonHelper.GetInt(g, "minSelect") ?? 0,
                    // No limit given: every option may be chosen.
                    MaxSelect = maxSelect > 0 ? maxSelect : options.Count,
                    Options = options
                });
            }

            return groups;
        }

        /// <summary>Parses [{id,name,dishes:[{id,name,price,salonPrice,isAvailableInSalon,image}]}].</summary>
        internal static IList<MenuCategoryInfo> ParseCategories(IList source)
        {
            var list = new List<MenuCategoryInfo>();
            // A null source gives an empty list instead of throwing.
            foreach (var cObj in source ?? new List<object>())
            {
                var c = cObj as Dictionary<string, object>;
                if (c == null) continue;
                var dishes = new List<MenuDishInfo>();
                foreach (var dObj in JsonHelper.GetList(c, "dishes"))
                {
                    var d = dObj as Dictionary<string, object>;
                    if (d == null) continue;
                    // UnitPrice prefers salonPrice: salonPrice 1200 and price 1500 give 1200, no
                    // salonPrice gives 1500, and neither gives 0. A missing isAvailableInSalon
                    // counts as available.
                    dishes.Add(new MenuDishInfo
                    {
                        Id = JsonHelper.GetString(d, "id"),
                        Name = JsonHelper.GetString(d, "name"),
                        UnitPrice = JsonHelper.GetDecimalNullable(d, "salonPrice") ?? JsonHelper.GetDecimal(d, "price"),
                        Image = JsonHelper.GetString(d, "image"),
                        IsAvailableInSalon = JsonHelper.GetBool(d, "isAvailableInSalon") ?? true
                    });
                }

                list.Add(new MenuCategoryInfo
                {
                    Id = JsonHelper.GetString(c, "id"),
                    Name = JsonHelper.GetString(c, "name"),
                    Dishes = dishes
                });
            }

            return list;
        }
    }
}
