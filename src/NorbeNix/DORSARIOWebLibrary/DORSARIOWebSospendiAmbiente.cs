namespace NorbeNix.DORSARIOWebLibrary
{
    /// <summary>The environments of the web application that can be suspended.</summary>
    public class DORSARIOWebSospendiAmbiente
    {
        public enum TipoAmbiente
        {
            Variazioni
        }
    }
}
