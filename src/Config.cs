namespace BrilaVel {
    // Configuracao do launcher.json; os valores padrao valem quando a chave falta.
    internal class Config {
        public string Title = "BrilaVel";
        public string ManifestUrl = "";
        public string SiteUrl = "";
        public string DiscordUrl = "";
        public string ClientExeDx = "client_dx.exe";
        public string ClientExeGl = "client_gl.exe";
        public string Renderer = "dx";
    }
}
