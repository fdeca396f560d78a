/*
 * Holds one shared delegate, created when the type initialises, that throws
 * InvalidOperationException whenever it is invoked.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks.Sources;

namespace System.Threading.Tasks.Sources {
  internal static class ManualResetValueTaskSourceCoreShared
  {
    private static void CompletionSentinel(object _)
    {
      throw new InvalidOperationException();
    }

    internal static readonly Action<object> s_sentinel = CompletionSentinel;
  }

}
