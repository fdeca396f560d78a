/*
 * Attaches one boolean to a parameter. AllowMultiple is false, and since Inherited is not set it
 * defaults to true.
 */
namespace System.Diagnostics.CodeAnalysis {

  [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
  internal sealed class SingleReturnValueAttribute : Attribute {
    public SingleReturnValueAttribute(bool returnValue) {
      ReturnValue = returnValue;
    }

    /// <summary>
    /// Gets the return value condition.
    /// </summary>
    public bool ReturnValue { get; }
  }
}
