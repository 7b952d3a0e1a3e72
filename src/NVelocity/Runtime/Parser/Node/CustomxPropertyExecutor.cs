/*
 * Template engine executors that resolve a name against a type once, at construction, and hand
 * back a value on each Execute. CustomEnumValueExecutor parses the name as a member of an enum
 * type and keeps the result in a static table shared by all instances. CustomxPropertyExecutor
 * finds a property, retrying with the first letter upper-cased, and CustomBooleanPropertyExecutor
 * does the same but accepts only bool properties.
 */
using System;
using System.Collections.Generic;
using NVelocity.Runtime;
using NVelocity.Util.Introspection;
using System.Reflection;

namespace NVelocity.Runtime.Parser.Node
{
    public class CustomEnumValueExecutor : AbstractExecutor
    {
        /// <summary>
        /// 创建静态变量池用于缓存变量的数据类型结果格式化器等对象信息（使用时不需要每次都通过反射方式解析）
        /// </summary>
        private static readonly Dictionary<String, object> Enums = new Dictionary<string, object>();

        /// <summary>
        /// The parsed enum value returned for every object, or null if parsing failed.
        /// </summary>
        private object value;

        protected Introspector introspector;

        public CustomEnumValueExecutor(IRuntimeLogger r, Introspector i, System.Type type, String propertyName)
        {
            runtimeLogger = r;
            
            Discover(type, propertyName);
        }
        protected internal virtual void Discover(System.Type type, String propertyName)
        {
            var key = type.FullName + "_" + propertyName;
            bool found;
            // Parsing runs outside the lock, so two threads may parse the same key; the first one
            // to add it wins in the table.
            lock (Enums)
                found = Enums.TryGetValue(key, out value);
            if (!found)
            {
                try
                {
                    // Parsing ignores case, so "red" finds a member named Red; an unknown name
                    // throws, is logged, and null is stored, so later instances for the same key
                    // return null without logging again.
                    value = Enum.Parse(type, propertyName, true);
                }
                catch (System.Exception e)
                {
                    runtimeLogger.Error(String.Format("EnumValueExecutor: {0}",e));
                }
                lock (Enums)
                {
                    if (!Enums.ContainsKey(key))
                        Enums.Add(key, value);
                }
                
            }
        }

        public override Object Execute(Object o)
        {
            return value;
        }
    }

    /// <summary>
    /// Reads a public property; a name that is not found is retried with its first letter
    /// upper-cased.
    /// </summary>
    public class CustomxPropertyExecutor : AbstractExecutor
    {
        protected Introspector introspector;

        public CustomxPropertyExecutor(IRuntimeLogger r, Introspector i, System.Type type, String propertyName)
        {
            runtimeLogger = r;
            introspector = i;
            Discover(type, propertyName);
        }

        protected internal virtual void Discover(System.Type type, String propertyName)
        {
            try
            {
                property = introspector.GetProperty(type, propertyName);
                // The length check keeps Substring from throwing on an empty name; for example,
                // "title" is retried as "Title".
                if (property == null && propertyName.Length > 0)
                {
                    property = introspector.GetProperty(type, propertyName.Substring(0, 1).ToUpper() + propertyName.Substring(1));
                }
            }
            catch (System.Exception e)
            {
                runtimeLogger.Error("PROGRAMMER ERROR : PropertyExecutor() : " + e);
            }
        }

        public override Object Execute(Object o)
        {
            // An unresolved property yields null for any object.
            return property == null ? null : property.GetValue(o, null);
        }
    }

    public class CustomBooleanPropertyExecutor : CustomxPropertyExecutor
    {
        private static Type BoolType = typeof(bool) ;
        public CustomBooleanPropertyExecutor(IRuntimeLogger r, Introspector i, System.Type type, String propertyName) : base(r, i, type, propertyName)
		{}
		
		protected internal override void  Discover(System.Type type, String propertyName)
		{
			try
			{
				property = introspector.GetProperty(type, propertyName);
                // A property found under the given name but of another type is rejected before the
                // capitalized retry; if that retry also fails, property stays null, and an empty
                // name makes Substring throw, which the catch logs.
                if (property == null || !property.PropertyType.Equals(BoolType))
                {
                    propertyName = propertyName.Substring(0, 1).ToUpper() + propertyName.Substring(1);
                    property = introspector.GetProperty(type, propertyName);
                    if (property == null || !property.PropertyType.Equals(BoolType))
                    {
                        property = null;
                    }
                }

            }
			catch (System.Exception e)
			{
				runtimeLogger.Error("PROGRAMMER ERROR : BooleanPropertyExecutor() : " + e);
			}
		}

    }
}
