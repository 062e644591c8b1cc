namespace Obrotro.Fenvavel.DorraZo.Config
{
    /// <summary>
    /// The URLs of one component for HTTP.sys URL reservations: the plain URL, the optional secure
    /// one (null when none), and the path that identifies the component's reservations.
    /// </summary>
    public class ComponentUrl
    {
        public string Url { get; set; }
        public string SslUrl { get; set; }
        public string Path { get; set; }
    }
}
