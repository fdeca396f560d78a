/*
 * Marks the async iterator parameter that receives the enumerator's cancellation token.
 */
using System;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices {
  [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
  public sealed class EnumeratorCancellationAttribute : Attribute { }
}
