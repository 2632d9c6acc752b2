using System.Collections.Generic;
using System.Linq;
using Telrevio.Salon.Core.Models;

namespace WelveNor.Ui
{
    internal static class SalonMenuFilter
    {
        public const string AllCategoryId = "__salon_all__";

        public static bool IsSalonDish(MenuDishInfo dish)
        {
            return dish != null && dish.IsAvailableInSalon;
        }

        public static IList<MenuCategoryInfo> BuildSalonCategories(IList<MenuCategoryInfo> source)
        {
            var list = new List<MenuCategoryInfo>();
            // Null or empty input returns a new empty list, never null.
            if (source == null || source.Count == 0) return list;

            var salonCats = new List<MenuCategoryInfo>();
            foreach (var cat in source)
            {
                var dishes = (cat.Dishes ?? new List<MenuDishInfo>())
                    .Where(IsSalonDish)
                    .OrderBy(d => d.Name)
                    .ToList();
                if (dishes.Count == 0) continue;
                salonCats.Add(new MenuCategoryInfo { Id = cat.Id, Name = cat.Name, Dishes = dishes });
            }

            if (salonCats.Count > 1)
            {
                var allDishes = salonCats
                    .SelectMany(c => c.Dishes)
                    .GroupBy(d => d.Id)
                    .Select(g => g.First())
                    .OrderBy(d => d.Name)
                    .ToList();
                list.Add(new MenuCategoryInfo
                {
                    Id = AllCategoryId,
                    Name = "Todos",
                    Dishes = allDishes
                });
            }

            list.AddRange(salonCats);
            return list;
        }
    }
}
