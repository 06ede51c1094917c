namespace NorbeNix
{
    /// <summary>Attributes of a PropertyBag key that GetKeyForAttribute can resolve.</summary>
    public class PropBagAttributeKey
    {
        public enum Key
        {
            NAME
        }
    }
}
