using System;

namespace Newtonsoft.Json {

  /// <summary>
  /// Instruct Json.NET to use a specific constructor when deserializing that object.
  /// </summary>
  [AttributeUsage(AttributeTargets.Constructor, AllowMultiple = false)]
  public sealed class JsonConstructorAttribute : Attribute {
  }
}
