using System.Reflection;
using Newtonsoft.Json.Linq;

namespace Sakura.Utils;

public static class ObjectBuilder
{
    /// <summary>
    /// Copies each attribute onto the item's property of the same name (case ignored), converted
    /// to the property's type; attributes without such a property are skipped.
    /// </summary>
    public static T CreateByDictionary<T>(T item, IDictionary<string, object> attributes)
    {
        foreach (var (name, value) in attributes)
        {
            var property = typeof(T).GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null || !property.CanWrite)
            {
                continue;
            }

            property.SetValue(item, value == null || property.PropertyType.IsInstanceOfType(value)
                ? value
                : JToken.FromObject(value).ToObject(property.PropertyType));
        }

        return item;
    }
}
