namespace Telderia.Model.Annotations
{
    using System;

    /// <summary>
    /// Marks a symbol that is used without a visible reference (reflection, serialization).
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class UsedImplicitlyAttribute : Attribute
    {
    }
}
