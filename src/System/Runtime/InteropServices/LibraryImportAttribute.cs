namespace System.Runtime.InteropServices {
  /// <summary>
  /// One per method and not inherited. It only stores the import settings.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
  internal sealed class LibraryImportAttribute : Attribute {

    /// <summary>
    /// Name of the DLL to import
    /// </summary>
    public LibraryImportAttribute(string libraryName) {
      // The library name is stored as given. EntryPoint and the other options stay null, at the
      // enum's zero value, or false until set.
      LibraryName = libraryName;
    }

    /// <summary>
    /// Name of the DLL to import
    /// </summary>
    public string LibraryName { get; }

    /// <summary>
    /// Name of the entry point to be called.
    /// </summary>
    public string EntryPoint { get; set; }

    /// <summary>
    /// Marshalling method for string arguments
    /// </summary>
    public StringMarshalling StringMarshalling { get; set; }

    /// <summary>
    /// Customized string marshalling type.
    /// </summary>
    public Type StringMarshallingCustomType { get; set; }

    /// <summary>
    /// Whether `GetLastError` from within the imported method will be inspected before the runtime marshals the return value
    /// </summary>
    public bool SetLastError { get; set; }
  }
}
