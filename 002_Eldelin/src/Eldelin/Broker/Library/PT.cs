using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Eldelin.Broker.Library
{
    /// <summary>
    /// Nested timing scopes per thread: Start opens one, End closes the innermost. A scope that
    /// took SlowMs or longer is logged at trace level with its nesting path. An End without a
    /// Start does nothing; scopes left open (e.g. by an exception) are dropped once MaxDepth of
    /// them pile up.
    /// </summary>
    public static class PT
    {
        public const int SlowMs = 250;
        private const int MaxDepth = 64;

        private struct _Scope
        {
            public string Name;
            public long Started;
        }

        [ThreadStatic]
        private static List<_Scope> _stack;

        public static void Start(string name)
        {
            if (_stack == null)
            {
                _stack = new List<_Scope>();
            }
            if (_stack.Count >= MaxDepth)
            {
                _stack.RemoveAt(0);
            }
            _stack.Add(new _Scope { Name = name, Started = Stopwatch.GetTimestamp() });
        }

        public static void End()
        {
            if (_stack == null || _stack.Count == 0)
            {
                return;
            }
            var scope = _stack[_stack.Count - 1];
            var elapsed = Stopwatch.GetElapsedTime(scope.Started);
            if (elapsed.TotalMilliseconds >= SlowMs)
            {
                var path = new List<string>();
                foreach (var s in _stack)
                {
                    path.Add(s.Name);
                }
                Base.Log.WriteTrace(string.Format("[pt] {0} took {1:0} ms", string.Join(" > ", path), elapsed.TotalMilliseconds));
            }
            _stack.RemoveAt(_stack.Count - 1);
        }
    }
}
