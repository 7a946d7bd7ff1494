/*
 * Extension helpers that parse strings and ints into enum members, fold checked CheckBoxList items
 * into one flags value, and negate string.IsNullOrEmpty.
 */
using System;
using System.Linq;
using System.Web.UI.WebControls;

namespace MiviLin.Elmah.Presenter
{
    public static class Extensions
    {
        public static T ParseEnum<T>(this string value)
        {
            return (T) Enum.Parse(typeof (T), value);
        }

        public static T EnumToObject<T>(this int value)
        {
            return (T) Enum.ToObject(typeof (T), value);
        }

        /// <summary>
        /// ORs the values of the checked items into one flags enum value.
        /// </summary>
        public static T CombinedEnumValues<T>(this CheckBoxList list)
        {
            // For example, if items "A" (1) and "C" (4) are checked, the fold gives 0|1|4 = 5.
            // With none checked, the result is 0. ParseEnum throws ArgumentException for an item
            // value that is not a member name.
            int combined = list.Items.Cast<ListItem>().Where(item => item.Selected)
                .Aggregate(0, (current, item) => current | Convert.ToInt32(item.Value.ParseEnum<T>()));

            return combined.EnumToObject<T>();
        }

        public static bool IsNotNullOrEmpty(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }
    }
}
