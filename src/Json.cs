using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Web.Script.Serialization;

namespace GameLauncher
{
    /// <summary>
    /// JSON through the framework's own serializer, so the launcher stays one exe with no package
    /// beside it and can replace itself.
    /// </summary>
    public static class Json
    {
        private static JavaScriptSerializer CreateSerializer()
        {
            // The default limit of 2 MB is too small for the manifest of a large game.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        /// <summary>Member names match case-insensitively; text that is not JSON throws.</summary>
        public static T Parse<T>(string text)
        {
            return CreateSerializer().Deserialize<T>(text);
        }

        /// <summary>Writes public fields and properties under camelCase names.</summary>
        public static string Write(object value)
        {
            return CreateSerializer().Serialize(ToCamelCase(value));
        }

        private static object ToCamelCase(object value)
        {
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum) return value;
            IDictionary dictionary = value as IDictionary;
            if (dictionary != null)
            {
                // Dictionary keys are data, such as game ids, and keep their case.
                Dictionary<string, object> copy = new Dictionary<string, object>();
                foreach (DictionaryEntry pair in dictionary) copy[pair.Key.ToString()] = ToCamelCase(pair.Value);
                return copy;
            }
            IEnumerable list = value as IEnumerable;
            if (list != null)
            {
                List<object> items = new List<object>();
                foreach (object item in list) items.Add(ToCamelCase(item));
                return items;
            }
            Dictionary<string, object> members = new Dictionary<string, object>();
            foreach (FieldInfo field in value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                members[CamelCase(field.Name)] = ToCamelCase(field.GetValue(value));
            foreach (PropertyInfo property in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
                    members[CamelCase(property.Name)] = ToCamelCase(property.GetValue(value, null));
            return members;
        }

        private static string CamelCase(string name)
        {
            return char.ToLowerInvariant(name[0]) + name.Substring(1);
        }
    }
}
