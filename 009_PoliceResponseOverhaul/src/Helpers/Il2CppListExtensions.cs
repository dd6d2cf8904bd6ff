/*
 * Converts between managed lists and Il2Cpp lists, and makes either kind enumerable with null
 * treated as empty.
 */
using System.Collections.Generic;
using System.Linq;

namespace PoliceResponseOverhaul.Helpers
{
    public static class Il2CppListExtensions
    {
        public static IEnumerable<T> AsEnumerable<T>(this List<T> list) => list ?? [];

        public static Il2CppSystem.Collections.Generic.List<T> ToIl2CppList<T>(
            this IEnumerable<T> source)
        {
            var il2CppList = new Il2CppSystem.Collections.Generic.List<T>();
            foreach (var item in source)
                il2CppList.Add(item);
            return il2CppList;
        }

        public static List<T> ConvertToList<T>(Il2CppSystem.Collections.Generic.List<T> il2CppList)
        {
            var list = new List<T>();
            var il2CppArray = il2CppList.ToArray();
            list.AddRange(il2CppArray);
            return list;
        }

        public static IEnumerable<T> AsEnumerable<T>(this Il2CppSystem.Collections.Generic.List<T> list) =>
            list is not null ? list._items.Take(list._size) : [];
    }
}
