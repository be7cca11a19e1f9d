/*
 * Holds a property name, an access modifier string and a typed starting value given on a class,
 * exposing them read-only.
 */
namespace Platform.DependencyInjection
{
    /// <summary>
    /// AllowMultiple lets one class carry several of these attributes, such as one per property
    /// name.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
    public class GenerateObservablePropertyAttribute<TPropertyType> : System.Attribute
    {
        private readonly TPropertyType _initialValue;
        /// <summary>
        /// With no value given, InitialValue is default(TPropertyType), for example 0 for int or
        /// null for a reference type.
        /// </summary>
        public GenerateObservablePropertyAttribute(string propertyName)
        {
            PropertyName = propertyName;
            _initialValue = default;
            Accessibility = "public";
        }
        public GenerateObservablePropertyAttribute(string propertyName, TPropertyType initialValue, string accessibility = "public")
        {
            PropertyName = propertyName;
            _initialValue = initialValue;
            Accessibility = accessibility;
        }
        public string PropertyName { get; }
        public string Accessibility { get; }
        public TPropertyType InitialValue { get { return _initialValue; } }
    }
}
