namespace Telderia.Model.Annotations
{
    using System;

    /// <summary>
    /// Marks code whose strings need, or don't need, localization.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class LocalizationRequiredAttribute : Attribute
    {
        public LocalizationRequiredAttribute() : this(true)
        {}

        public LocalizationRequiredAttribute(bool required)
        {
            Required = required;
        }

        [UsedImplicitly]
        public bool Required { get; private set; }

        // Determines if the other object is equal to the current LocalizationRequiredAttribute instance.
        public override bool Equals(object obj)
        {
            var attribute = obj as LocalizationRequiredAttribute;
            return attribute != null && attribute.Required == Required;
        }

        // Serves as a hash function for a particular type.
        public override int GetHashCode()
        {
            // Uses the base hash although Equals compares Required, so attributes that are equal
            // may hash differently.
            return base.GetHashCode();
        }
    }
}
