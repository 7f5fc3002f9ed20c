// Stand-in for Script#'s compiler attributes: markers only, as .NET has no Script# compiler to read them.
namespace System.Runtime.CompilerServices {
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveNameAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveCaseAttribute : Attribute { }

    /// <summary>
    /// Script# emits no code for methods marked this way; in .NET their bodies run as ordinary
    /// overloads.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class AlternateSignatureAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class ImportedAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class MixinAttribute : Attribute {
        public MixinAttribute(string expression) { Expression = expression; }
        public string Expression { get; }
    }
}
