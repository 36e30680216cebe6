/*
 * Registers the English wording for the storage terminal piece and its UI in Jotunn's
 * localization, so UI code can resolve tokens such as "$st_search" through
 * Localization.instance.Localize when it builds labels.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;

namespace StorageTerminal
{
    internal static class Texts
    {
        /// <summary>
        /// Registers the English texts of the piece and the terminal UI.
        /// </summary>
        public static void Register()
        {
            // Keys are added without the "$" prefix; lookups write the same key with "$" in front.
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            // AddTranslation takes the language by ref, so it has to be a local variable rather
            // than a literal.
            string english = "English";
            // In "st_enabled_all", "$1" is an argument slot, so the caller must pass the chest
            // count when localizing it.
            localization.AddTranslation(ref english, new Dictionary<string, string>
            {
                { "piece_storage_terminal", "Storage terminal" },
                { "piece_storage_terminal_desc", "Shows the contents of all linked chests in range and stores items into them." },

                { "st_take", "Enable terminal withdraw" },
                { "st_insert", "Enable terminal insertion" },
                { "st_search", "Search..." },
                { "st_sort_name", "A-Z" },
                { "st_sort_type", "Type" },
                { "st_sort_amount", "Amount" },
                { "st_no_space", "No space in linked chests" },
                { "st_enabled_all", "Terminal enabled on $1 chests" },

                { "st_recipes", "Recipes" },
                { "st_recipe_search", "Search recipe..." },
                { "st_amount", "Amount" },
                { "st_take_button", "Take" },
                { "st_select_recipe", "Select a recipe" },
                { "st_no_room", "Not enough room in inventory" },
                { "st_too_heavy", "You can't carry that much" },
                { "st_missing", "Not enough materials" },
                { "st_taken", "Materials taken" },
                { "st_nothing_needed", "You already have everything" },
                { "st_ignore_weight", "Ignore carry weight" }
            });
        }
    }
}
