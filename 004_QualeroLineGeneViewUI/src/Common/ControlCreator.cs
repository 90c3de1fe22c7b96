using System;
using System.Collections.Generic;

namespace Qualero.LineGene.View.UI.Common
{
    /// <summary>
    /// Creates windows and pages by the interface they implement, so code that does not know the
    /// classes can build them. The program registers one creator per interface at start-up.
    /// </summary>
    public static class ControlCreator
    {
        private static readonly Dictionary<Type, Func<object, object, object>> creators = new Dictionary<Type, Func<object, object, object>>();

        public static void RegistryCreator<T>(Func<T> creator)
        {
            creators[typeof(T)] = (param1, param2) => creator();
        }

        public static void RegistryCreator<T>(Func<object, object, T> creator)
        {
            creators[typeof(T)] = (param1, param2) => creator(param1, param2);
        }

        public static T CreateWindow<T>()
        {
            return CreateWindow<T>(null, null);
        }

        public static T CreateWindow<T>(object param1, object param2)
        {
            return (T)creators[typeof(T)](param1, param2);
        }
    }
}
