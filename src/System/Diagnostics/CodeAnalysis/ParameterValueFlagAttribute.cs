/*
 * Records one boolean on a parameter. Unlike its neighbours, this class is not sealed, so it can
 * be subclassed.
 */
using System.Runtime.Versioning;

namespace System.Diagnostics.CodeAnalysis {
  [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
  internal class ParameterValueFlagAttribute : Attribute {
    public ParameterValueFlagAttribute(bool parameterValue) {
      ParameterValue = parameterValue;
    }

    public bool ParameterValue { get; }
  }

}
