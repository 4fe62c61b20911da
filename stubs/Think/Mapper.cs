// Stand-in for the maker's Think.Mapper library (not to be had): maps parsed JSON values (JsonObject,
// JsonArray, long, double, bool, string) onto .NET types by property name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Think.Mapper
{
    public static class TypeMapper
    {
        public static T MapByProperty<T>(this object source)
        {
            return (T)source.MapToType(typeof(T));
        }

        public static IEnumerable<T> MapEnumerableByProperty<T>(this IEnumerable<dynamic> source)
        {
            return source.Select(item => ((object)item).MapByProperty<T>());
        }

        public static object MapToType(this object source, Type type)
        {
            if (source == null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;

            if (type.IsInstanceOfType(source))
                return source;

            type = Nullable.GetUnderlyingType(type) ?? type;

            if (type.IsEnum)
                return Enum.ToObject(type, Convert.ToInt64(source, CultureInfo.InvariantCulture));

            if (type == typeof(Guid))
                return Guid.Parse(source.ToString());

            if (type.IsArray && source is IEnumerable items)
            {
                var values = items.Cast<object>().Select(item => item.MapToType(type.GetElementType())).ToArray();
                var array = Array.CreateInstance(type.GetElementType(), values.Length);
                Array.Copy(values, array, values.Length);
                return array;
            }

            if (source is IDictionary<string, object> members)
            {
                var target = Activator.CreateInstance(type);

                foreach (var property in type.GetProperties().Where(p => p.CanWrite && members.ContainsKey(p.Name)))
                    property.SetValue(target, members[property.Name].MapToType(property.PropertyType));

                return target;
            }

            return Convert.ChangeType(source, type, CultureInfo.InvariantCulture);
        }
    }
}
