// Stand-in for the game server's dependency-injection annotations (SPTarkov.DI.Annotations).
using System;

namespace SPTarkov.DI.Annotations
{
    /// <summary>How long the host keeps an instance it built.</summary>
    public enum InjectionType
    {
        Scoped,
    }

    /// <summary>
    /// Marks a class the host builds and injects. Both forms the mod writes work:
    /// [Injectable(InjectionType.Scoped, TypePriority = n)] and
    /// [Injectable(InjectionType.Scoped, 2147483647, TypePriority = n)]; a named TypePriority wins
    /// over the positional one. The host builds and loads lower priorities first.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed partial class InjectableAttribute : Attribute
    {
        public InjectableAttribute(InjectionType injectionType = InjectionType.Scoped, int typePriority = int.MaxValue)
        {
            InjectionType = injectionType;
            TypePriority = typePriority;
        }

        public InjectionType InjectionType { get; }
        public int TypePriority { get; set; }
    }
}
