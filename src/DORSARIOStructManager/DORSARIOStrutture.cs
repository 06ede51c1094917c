using System.Collections;

namespace DORSARIOStructManager
{
    /// <summary>A structure of entities: its elements, keyed by entity code, with their description.</summary>
    public class DORSARIOStrutture
    {
        public Hashtable Elementi { get; } = new Hashtable();
    }
}
