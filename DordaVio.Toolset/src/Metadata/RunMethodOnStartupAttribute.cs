using System;

namespace DordaVio.Toolset.Metadata
{
    /// <summary>
    /// Specifies a method to run when the assembly has been loaded and before
    /// the first instance of the specified type is created. Can be used
    /// multiple times, but all target types must reside in the same
    /// assembly. Each method must accept a parameter of type
    /// <see cref="MetadataAppDomainCreatedEventArgs"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class RunMethodOnStartupAttribute : Attribute
    {
        /// <summary>
        /// Creates a new instance of the <see cref="RunMethodOnStartupAttribute"/>.
        /// </summary>
        /// <param name="targetType">
        /// The type to which the static method belongs.
        /// </param>
        /// <param name="staticMethodName">
        /// The method to call. Must be to a <code>public</code> <code>static</code>
        /// method that returns <code>void</code> and accepts a parameter of
        /// type <see cref="MetadataAppDomainCreatedEventArgs"/>
        /// </param>
        public RunMethodOnStartupAttribute(Type targetType, string staticMethodName)
        {
            // Neither argument is checked here; a null type or name is stored as given and
            // surfaces only when the startup method is looked up.
            TargetType = targetType;
            // The name must match a public static void method taking one
            // MetadataAppDomainCreatedEventArgs, as the summary states.
            StaticMethodName = staticMethodName;
        }

        /// <summary>
        /// Gets the target type.
        /// </summary>
        public Type TargetType { get; private set; }

        /// <summary>
        /// Gets the static method name.
        /// </summary>
        public string StaticMethodName { get; private set; }
    }
}
