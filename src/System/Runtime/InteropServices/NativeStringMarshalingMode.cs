namespace System.Runtime.InteropServices {
  /// <summary>
  /// How NativeLibraryImportAttribute marshals string arguments. Custom, the zero value, is the
  /// attribute's default and defers to StringMarshallingCustomType.
  /// </summary>
  internal enum NativeStringMarshalingMode {
    Custom = 0
  }
}
