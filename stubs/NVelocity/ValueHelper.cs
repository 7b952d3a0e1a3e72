// Stand-in for the NVelocity template engine: value semantics of the template language (truth, equality, order, iteration).
using System;
using System.Collections;

namespace NVelocity.Util
{
    public static class ValueHelper
    {
        public static bool IsTrue(object v)
        {
            return v != null && (!(v is bool) || (bool)v);
        }

        public static bool IsNumericType(Type t)
        {
            if (t == null || t.IsEnum) return false;
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.Byte: case TypeCode.SByte: case TypeCode.Int16: case TypeCode.UInt16:
                case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
                case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
                    return true;
            }
            return false;
        }

        public static bool IsNumber(object v) { return v != null && IsNumericType(v.GetType()); }

        private static bool IsIntegral(object v)
        {
            TypeCode c = Type.GetTypeCode(v.GetType());
            return c != TypeCode.Single && c != TypeCode.Double && c != TypeCode.Decimal && c != TypeCode.UInt64;
        }

        private static int NumCompare(object a, object b)
        {
            if (IsIntegral(a) && IsIntegral(b)) return Convert.ToInt64(a).CompareTo(Convert.ToInt64(b));
            if (a is decimal || b is decimal)
            {
                try { return Convert.ToDecimal(a).CompareTo(Convert.ToDecimal(b)); } catch (OverflowException) { }
            }
            return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
        }

        public static bool AreEqual(object a, object b)
        {
            if (a == null || b == null) return a == null && b == null;
            if (IsNumber(a) && IsNumber(b)) return NumCompare(a, b) == 0;
            return a.Equals(b) || string.Equals(a.ToString(), b.ToString(), StringComparison.Ordinal);
        }

        // null when the values cannot be ordered.
        public static int? Compare(object a, object b)
        {
            if (a == null || b == null) return null;
            if (IsNumber(a) && IsNumber(b)) return NumCompare(a, b);
            if (!(a is string) && a.GetType() == b.GetType() && a is IComparable) return ((IComparable)a).CompareTo(b);
            return string.CompareOrdinal(a.ToString(), b.ToString());
        }

        // What #foreach iterates: any IEnumerable except string (a dictionary gives its values); null otherwise.
        public static IEnumerable AsEnumerable(object v)
        {
            if (v == null || v is string) return null;
            IDictionary d = v as IDictionary;
            if (d != null) return d.Values;
            IEnumerable e = v as IEnumerable;
            if (e != null) return e;
            IEnumerator it = v as IEnumerator;
            return it != null ? Drain(it) : null;
        }

        private static IEnumerable Drain(IEnumerator it)
        {
            while (it.MoveNext()) yield return it.Current;
        }
    }
}
