using System;
using System.Linq;
using System.Reflection;

namespace System
{
    public static class ObjectHelper
    {
        /// <summary>
        /// Copies each readable property of other onto the property of the same name on me. Names
        /// in excludeFields are matched case-sensitively and skipped. Null source values never
        /// overwrite the target.
        /// </summary>
        public static void CopyFrom(this object me, object other, params string[] excludeFields)
        {
            PropertyInfo[] otherFields = other.GetType().GetProperties();

            foreach (PropertyInfo otherField in otherFields)
            {
                if (!excludeFields.Contains(otherField.Name))
                {
                    // The writability checked here is the source property's, not the target's.
                    if (otherField.CanWrite)
                    {
                        PropertyInfo meField = me.GetType().GetProperty(otherField.Name);

                        if (meField != null)
                        {
                            object otherValue = otherField.GetValue(other, null);

                            if (otherValue != null)
                            {
                                // The result is not used; the raw source value is what gets
                                // assigned, so the two property types must already be
                                // assignment-compatible. A nullable target is checked against its
                                // underlying type.
                                Convert.ChangeType(otherValue, Nullable.GetUnderlyingType(meField.PropertyType) ?? meField.PropertyType);
                                meField.SetValue(me, otherValue, null);
                            }
                        }
                    }
                }
            }
        }
    }
}
