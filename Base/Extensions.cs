using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Global-namespace extensions (called as global::Extensions.Forget as well).
/// </summary>
public static class Extensions
{
    /// <summary>
    /// Lets a task run on unobserved: a fault is logged instead of being lost or rethrown.
    /// </summary>
    public static void Forget(this Task task)
    {
        if (task == null)
            return;
        task.ContinueWith(t =>
        {
            try
            {
                Base.Log.WriteException("forgotten task failed:", t.Exception);
            }
            catch
            {
            }
        }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }
}

namespace Base
{
    public static class StringExtensions
    {
        /// <summary>
        /// Parses an enum value by name (or number), ignoring case.
        /// </summary>
        public static T Parse<T>(this string s) where T : struct
        {
            return (T)Enum.Parse(typeof(T), s, true);
        }
    }

    /// <summary>
    /// Compares by object identity, whatever Equals the objects define.
    /// </summary>
    public class ReferenceEqualityComparer<T> : IEqualityComparer<T> where T : class
    {
        public bool Equals(T x, T y)
        {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(T obj)
        {
            return RuntimeHelpers.GetHashCode(obj);
        }
    }
}
