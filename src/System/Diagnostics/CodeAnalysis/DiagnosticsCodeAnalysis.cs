namespace System.Diagnostics.CodeAnalysis {

  /// <summary>
  /// This only carries a flag and has no effect unless something reads it. It applies to parameters
  /// and is not inherited.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
  internal sealed class ParameterReturnValueAttribute : Attribute {
    public ParameterReturnValueAttribute(bool returnValue) {
      ReturnValue = returnValue;
    }

    public bool ReturnValue { get; }
  }

  [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
  internal sealed class ParameterReturnFlagAttribute : Attribute {
    public ParameterReturnFlagAttribute(bool returnValue) {
      ReturnValue = returnValue;
    }

    public bool ReturnValue { get; }
  }

  /// <summary>
  /// AllowMultiple lets one target carry several names.
  /// </summary>
  [AttributeUsage(
    AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.ReturnValue,
    AllowMultiple = true, Inherited = false)]
  internal sealed class ParameterNameAttribute : Attribute {
    public ParameterNameAttribute(string parameterName) {
      ParameterName = parameterName;
    }

    public string ParameterName { get; }
  }

  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property,
    Inherited = false, AllowMultiple = true)]
  internal sealed class MemberNamesAttribute : Attribute {

    /// <summary>
    /// The single-name overload wraps the name in a one-element array.
    /// </summary>
    public MemberNamesAttribute(string member) {
      Members = new[] { member };
    }

    /// <summary>
    /// The params array is stored as passed, not copied, and an explicit null is kept.
    /// </summary>
    public MemberNamesAttribute(params string[] members) {
      Members = members;
    }

    public string[] Members { get; }
  }
}
