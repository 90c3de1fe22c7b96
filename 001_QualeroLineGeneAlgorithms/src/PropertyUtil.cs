/*
 * Adds reflection helpers to every object: they check for, fetch and invoke instance members by
 * name, and read or write a named property with a cast to a chosen type. The Contain helpers,
 * GetMethod and InvokeFunc search public and non-public instance members and return false or null
 * for a null instance or an empty name. The two property-value helpers search public members only
 * and make no such checks.
 */
using System;
using System.Reflection;

namespace Qualero.LineGene.Algorithms
{
    public static class PropertyUtil
    {
       /// <summary>
       /// 确定对象是否存在指定属性
       /// </summary>
       /// <param name="instance">对象实例</param>
       /// <param name="propertyName">属性名</param>
       /// <returns>true-存在  false-不存在</returns>
        public static bool ContainProperty(this Object instance, string propertyName)
        {
            if (instance == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(propertyName))
            {
                return false;
            }

            // Without BindingFlags.Static, static members are not found, so ContainProperty
            // returns false for a class's static property even when it exists; private members
            // declared in a base type are not found either.
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            return instance.GetType().GetProperty(propertyName, flags) != null;
        }

        /// <summary>
        /// 确定对象是否存在指定字段
        /// </summary>
        /// <param name="instance">对象实例</param>
        /// <param name="fieldName">字段名</param>
        /// <returns>true-存在  false-不存在</returns>
        public static bool ContainField(this Object instance, string fieldName)
        {
            if (instance == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(fieldName))
            {
                return false;
            }

            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            return instance.GetType().GetField(fieldName, flags) != null;
        }


        /// <summary>
        /// 确定对象是否存在指定方法
        /// </summary>
        /// <param name="instance">对象实例</param>
        /// <param name="funcName">方法名</param>
        /// <returns>true-存在  false-不存在</returns>
        public static bool ContainFunc(this Object instance, string funcName)
        {
            if (instance == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(funcName))
            {
                return false;
            }
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // If the type has several overloads named funcName, GetMethod throws
            // AmbiguousMatchException instead of returning a result.
            return instance.GetType().GetMethod(funcName, flags) != null;
        }

        /// <summary>
        /// 动态获取对象的方法
        /// </summary>
        /// <param name="instance">对象实例</param>
        /// <param name="funcName">方法名</param>
        /// <returns></returns>
        public static MethodInfo GetMethod(this Object instance, string funcName)
        {
            if (instance == null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(funcName))
            {
                return null;
            }
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            MethodInfo methodInfo = instance.GetType().GetMethod(funcName, flags);

            return methodInfo;
        }

        /// <summary>
        /// 动态执行对象的方法
        /// </summary>
        /// <param name="instance">对象实例</param>
        /// <param name="funcName">方法名</param>
        /// <param name="args">方法参数</param>
        /// <returns>方法执行后的返回值</returns>
        public static object InvokeFunc(this Object instance, string funcName, params object[] args)
        {
            object obj = null;

            if (instance == null)
            {
                return obj;
            }

            if (string.IsNullOrEmpty(funcName))
            {
                return obj;
            }
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // An unknown funcName gives a null MethodInfo, so the Invoke below throws
            // NullReferenceException; an exception raised inside the invoked method arrives
            // wrapped in TargetInvocationException.
            MethodInfo methodInfo = instance.GetType().GetMethod(funcName, flags);
            // args must match the method's parameters in count and type; for example, a method
            // taking (int, string) needs InvokeFunc(name, 5, "x").
            obj = methodInfo.Invoke(instance, args);

            return obj;
        }

        /// <summary>
        /// 获取对象的属性值
        /// </summary>
        /// <typeparam name="T">返回类型</typeparam>
        /// <param name="instance">对象实例</param>
        /// <param name="propertyname">属性名</param>
        /// <returns>属性值</returns>
        public static T GetObjectPropertyValue<T>(this Object instance, string propertyname)
        {
            // The cast must match the stored type exactly, so reading an int property as long
            // throws InvalidCastException; a null instance or an unknown property name throws
            // NullReferenceException.
            T t = (T)instance.GetType().GetProperty(propertyname).GetValue(instance, null);
            return t; ;
        }

        /// <summary>
        /// 设置对象的属性值
        /// </summary>
        /// <typeparam name="T">属性类型</typeparam>
        /// <param name="instance">对象实例</param>
        /// <param name="propertyname">属性名</param>
        /// <param name="propertyValue">要设置的属性值</param>
        public static void SetObjectPropertyValue<T>(this Object instance, string propertyname, T propertyValue)
        {
            // propertyValue must be assignable to the property's type, otherwise SetValue throws
            // ArgumentException; an unknown name throws NullReferenceException.
            instance.GetType().GetProperty(propertyname).SetValue(instance, propertyValue, null);
        }
    }
}
