/*
 * Tells flow analysis that a method never returns when the marked argument equals ParameterValue.
 */
namespace System.Diagnostics.CodeAnalysis {

  [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
  internal sealed class DoesNotReturnIfAttribute : Attribute {
    public DoesNotReturnIfAttribute(bool parameterValue) {
      ParameterValue = parameterValue;
    }

    public bool ParameterValue { get; }
  }
}
