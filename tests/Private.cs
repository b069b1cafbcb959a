/*
 * Reflection helpers for the tests: Call invokes a method and Get reads a field by name, whether
 * static or instance and public or not. The test assembly turns off parallel runs because the
 * tests share static state, the registry and the log repository.
 */
using System;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyriVio.Tests
{
    /// <summary>
    /// Reaches the private members through which the program joins its parts.
    /// </summary>
    internal static class Private
    {
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        internal static object Call(Type type, object target, string method, params object[] args)
        {
            // A name that is not found gives null here, so Invoke throws a NullReferenceException;
            // a name that is overloaded makes GetMethod throw.
            return type.GetMethod(method, Any).Invoke(target, args);
        }

        internal static T Get<T>(Type type, object target, string field)
        {
            return (T)type.GetField(field, Any).GetValue(target);
        }
    }
}
