using System;
using Unity;

namespace CalroVex.Euphyllia.TokenViews
{
    /// <summary>
    ///     Module configures dependencies.
    /// </summary>
    /// <typeparam name="TEnum">The enumeration for the module.</typeparam>
    public class Module<TEnum> where TEnum : struct, IComparable, IFormattable, IConvertible
    {
        /// <summary>
        ///     Constructor for the module environment.
        /// </summary>
        public Module()
        {
            // Without an external container the module owns a new, empty container, so only types
            // registered through Initialize can be resolved from it.
            Container = new UnityContainer();
        }

        /// <summary>
        ///     Constructor using external container for module environment.
        /// </summary>
        /// <param name="container">The external container.</param>
        public Module(IUnityContainer container)
        {
            // A null container is rejected here so that Initialize never runs against a missing
            // container.
            Container = container ?? throw new ArgumentNullException();
        }

        /// <summary>
        ///     The model container.
        /// </summary>
        public IUnityContainer Container { get; }

        /// <summary>
        ///     Initialize the module by registering its views.
        /// </summary>
        public void Initialize()
        {
            // Registered with Unity's default transient lifetime, so each resolve creates a new
            // TokenView.
            Container.RegisterType<TokenView, TokenView>();
        }
    }
}
