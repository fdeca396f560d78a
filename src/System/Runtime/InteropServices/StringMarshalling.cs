namespace System.Runtime.InteropServices {
  /// <summary>
  /// How LibraryImportAttribute marshals string arguments. Custom, the zero value, is the
  /// attribute's default and defers to StringMarshallingCustomType.
  /// </summary>
  internal enum StringMarshalling {
    Custom = 0
  }
}
