namespace CalroVex.Mercury.General
{
    /// <summary>
    /// The library's resource strings and images, as the plain "Resources.X" in this namespace
    /// reads them; they are the application's thermal resources.
    /// </summary>
    public sealed class Resources : CalroVex.ThermalResources.Properties.Resources
    {
        private Resources() { }
    }
}
