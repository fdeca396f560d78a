/*
 * Declares the nullable flow-analysis attributes as internal types in the namespace where the C#
 * compiler looks them up by name. Each one only stores its constructor arguments for the compiler
 * to read from metadata, and none of them runs logic.
 */
namespace System.Diagnostics.CodeAnalysis {

  [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
  internal sealed class MaybeNullWhenAttribute : Attribute {
    public MaybeNullWhenAttribute(bool returnValue) {
      ReturnValue = returnValue;
    }

    public bool ReturnValue { get; }
  }

  [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
  internal sealed class NotNullWhenAttribute : Attribute {
    public NotNullWhenAttribute(bool returnValue) {
      ReturnValue = returnValue;
    }

    public bool ReturnValue { get; }
  }

  /// <summary>
  /// Can be repeated on one target, once for each parameter name it depends on.
  /// </summary>
  [AttributeUsage(
    AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.ReturnValue,
    AllowMultiple = true, Inherited = false)]
  internal sealed class NotNullIfNotNullAttribute : Attribute {
    public NotNullIfNotNullAttribute(string parameterName) {
      ParameterName = parameterName;
    }

    public string ParameterName { get; }
  }

  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property,
    Inherited = false, AllowMultiple = true)]
  internal sealed class MemberNotNullAttribute : Attribute {

    /// <summary>
    /// The single-name overload wraps the name in a one-element array, so Members is never null on
    /// this path.
    /// </summary>
    public MemberNotNullAttribute(string member) {
      Members = new[] { member };
    }

    public MemberNotNullAttribute(params string[] members) {
      Members = members;
    }

    public string[] Members { get; }
  }
}
