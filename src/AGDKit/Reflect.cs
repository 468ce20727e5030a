using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace AGDKit
{
    /// <summary>
    /// Reflection helpers for the bits of game internals mods need (field access, private methods).
    /// </summary>
    public static class Reflect
    {
        /// <summary>
        /// Covers both instance and static members, public or not.
        /// </summary>
        private const BindingFlags AnyMember = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        // target type + field name -> resolved FieldInfo (null cached too, so a miss doesn't re-search).
        private static readonly Dictionary<KeyValuePair<Type, string>, FieldInfo> FieldCache =
            new Dictionary<KeyValuePair<Type, string>, FieldInfo>();

        private static FieldInfo Field(Type type, string name)
        {
            KeyValuePair<Type, string> key = new KeyValuePair<Type, string>(type, name);
            FieldInfo f;
            // Misses are cached as null too. The key is the exact runtime type, so each subclass
            // is cached separately.
            if (FieldCache.TryGetValue(key, out f))
            {
                return f;
            }
            // Walks up from the type with DeclaredOnly, so private fields of base classes are
            // found too; the nearest declaration wins.
            for (Type t = type; t != null && f == null; f = t.GetField(name, AnyMember | BindingFlags.DeclaredOnly),
                    t = t.BaseType)
            {
            }
            FieldCache[key] = f;
            return f;
        }

        /// <summary>True when the object has a field with this name (base classes included). For fields
        /// that differ per game version, so a mod can pick whichever one this build actually has.</summary>
        public static bool Has(object o, string field)
        {
            // A null object gives false rather than throwing.
            return o != null && Field(o.GetType(), field) != null;
        }

        public static void Set(object o, string field, object value)
        {
            FieldInfo f = Field(o.GetType(), field);
            if (f == null) { Kit.Warn("no field " + o.GetType().Name + "." + field); return; }
            // A value that does not fit the field's type is converted, so an int can be stored in
            // a float field. Null is stored as is.
            if (value != null && !f.FieldType.IsInstanceOfType(value))
            {
                value = Convert.ChangeType(value, f.FieldType);
            }
            f.SetValue(o, value);
        }

        public static T Get<T>(object o, string field)
        {
            FieldInfo f = o == null ? null : Field(o.GetType(), field);
            // The boxed value is cast straight to T, so for value types T must be the field's
            // exact type. A null object or a missing field gives default(T).
            return f != null ? (T)f.GetValue(o) : default(T);
        }

        /// <summary>Call a possibly-private method by name and arg count.</summary>
        public static object Call(object o, string method, params object[] args)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                // Matched by name and argument count only, not by parameter types. The first match
                // in the nearest type is called.
                MethodInfo m = t.GetMethods(AnyMember | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
                if (m != null) { return m.Invoke(o, args); }
            }
            // Thrown only when no type in the chain has a match. A null object throws earlier, on
            // GetType.
            throw new MissingMethodException(o.GetType().Name, method);
        }
    }
}
